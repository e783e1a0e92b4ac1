/*
 * Lists the repositories visible to the authenticated caller as JSON. The action builds a SEID
 * from the request's token and passes it to the repository query. A missing token answers 401, and
 * any exception is mapped through Errors.BuildExceptionError.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using WebAdmin.WebApi.Controllers.Authentication;


namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class RepositoriesController : Controller
    {
        public RepositoriesController(
            IRepositoriesQuery repositoriesQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet]
        public IActionResult GetAll()
        {
            try
            {
                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                    return Errors.BuildInvalidApiTokenError();

                return Json(mRepositoriesQuery.GetAllForUser(new SEID(user.Seid)));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        readonly IAuthenticateRequest mAuthenticateRequest;
        readonly IRepositoriesQuery mRepositoriesQuery;
    }
}
