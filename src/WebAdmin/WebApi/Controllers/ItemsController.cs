/*
 * Returns one item of a repository, chosen by name, type and path, as JSON. The action decodes its
 * inputs, authenticates the request, resolves the repository and asks IItemsQuery for the item.
 * Its catch turns any exception into an error response through Errors.BuildExceptionError.
 */
using System;
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using WebAdmin.WebApi.Controllers.Authentication;


namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class ItemsController : Controller
    {
        public ItemsController(
            IRepositoriesQuery repositoriesQuery,
            IItemsQuery itemsQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mItemsQuery = itemsQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet]
        public IActionResult Get(
            string repoName, string name, string type, string path)
        {
            try
            {
                name = WebUtility.UrlDecode(name);
                path = WebUtility.UrlDecode(path);

                // Example: "a/b.txt" becomes "/a/b.txt".
                if (!path.StartsWith("/"))
                    path = "/" + path;

                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                    return Errors.BuildInvalidApiTokenError();

                SEID seid = new SEID(user.Seid);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);
                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The query receives both the decoded repository name and its resolved RepId.
                var item = mItemsQuery.Get(repoName, repId, name, type, path, seid);
                // A missing item answers a bare 404, while a missing repository gets a 404 with a
                // message.
                if (item == null)
                    return NotFound();

                return Json(item);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IItemsQuery mItemsQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
