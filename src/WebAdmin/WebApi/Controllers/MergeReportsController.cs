/*
 * Accepts a merge report for a named mergebot over an authenticated PUT and writes it to storage.
 * The caller is authenticated first, then the mergebot name is checked so that it is a single
 * plain file-name segment, and only then is a file path built from the name and the report's
 * timestamp and the report saved.
 */
namespace WebAdmin.WebApi.Controllers
{
    using System.IO;

    using Microsoft.AspNetCore.Mvc;

    using WebAdmin.WebApi.Controllers.Authentication;
    using WebAdmin.WebApi.Controllers.Queries;

    using WebApi.Controllers.Devops.Data.Mergebots;

    [Area("WebApi")]
    public class MergeReportsController : Controller
    {
        public MergeReportsController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpPut]
        public IActionResult ReportMerge(string mergebotName, [FromBody] MergeReport mergeReport)
        {
            // Authentication runs before the name check, so a caller without a valid token gets
            // 401 whatever mergebot name it sends.
            UserToken userToken = mAuthenticateRequest.Authenticate(HttpContext);
            if (userToken == null)
            {
                return Unauthorized();
            }

            if (!IsMergebotValid(mergebotName))
            {
                return BadRequest(string.Format(
                    "Mergebot {0} is not valid", mergebotName));
            }

            string filePath = MergeReportsStorage.GetFilePath(mergebotName, mergeReport.Timestamp);
            MergeReportsStorage.SaveMergeReport(mergeReport, filePath);
            return Ok();
        }

        /// <summary>
        /// Rejects null or empty names, "." and "..", and any name holding an invalid file-name
        /// character or either directory separator. The name then goes into
        /// MergeReportsStorage.GetFilePath, and these checks keep it to one path segment. For
        /// example "bot1" passes, while "../bot1" and "a/b" fail.
        /// </summary>
        static bool IsMergebotValid(string mergebotName)
        {
            if (string.IsNullOrEmpty(mergebotName))
                return false;

            if (mergebotName == "." || mergebotName == "..")
                return false;

            if (mergebotName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;

            return mergebotName.IndexOf(Path.DirectorySeparatorChar) < 0
                && mergebotName.IndexOf(Path.AltDirectorySeparatorChar) < 0;
        }

        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
