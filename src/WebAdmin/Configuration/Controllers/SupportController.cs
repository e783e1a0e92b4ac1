/*
 * Creates a support information bundle as a zip file under a temporary path named by a GUID, and
 * lets the client download it. CreateBundle builds the file and returns the GUID, and GetBundle
 * takes that GUID and streams the file back.
 */
using System;
using System.IO;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

using Codice.CM.Server;
using WebAdmin.WebApi.Controllers;

namespace WebAdmin.Configuration.Controllers
{
    [Authorize]
    [Area("Support")]
    public class SupportController
        : Controller
    {
        public IActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Builds the whole bundle before responding, then returns the GUID that the client passes
        /// to GetBundle.
        /// </summary>
        [HttpPost]
        public IActionResult CreateBundle()
        {
            Guid bundleGuid = Guid.NewGuid();

            Support.CreateBundle(bundleGuid);

            return Json(new CreateBundleResult(bundleGuid));
        }

        [DeleteResponseFile]
        [HttpGet]
        public IActionResult GetBundle(string bundleGuid)
        {
            // new Guid throws on a malformed string before any file is opened.
            Stream bundleFileStream = System.IO.File.OpenRead(
                Support.GetBundlePath(new Guid(bundleGuid)));

            FileStreamResult downloadResult = new FileStreamResult(
                bundleFileStream, "application/octet-stream");

            downloadResult.FileDownloadName = "support-bundle.zip";

            return downloadResult;
        }
    }

    internal static class Support
    {
        internal static string GetBundlePath(Guid bundleGuid)
        {
            // The GUID text and ".zip" are appended directly to the temporary path string.
            return Codice.Utils.TempPath.GetTempPath() + bundleGuid + ".zip";
        }

        internal static void CreateBundle(Guid bundleGuid)
        {
            SupportInfoBundle.Create(GetBundlePath(bundleGuid));
        }
    }
}
