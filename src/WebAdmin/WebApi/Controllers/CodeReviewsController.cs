/*
 * Creates, reads, updates and removes code reviews and their comments within one repository. Every
 * action shares the same preamble: authenticate the request, build a SEID from the token,
 * URL-decode the repository name and resolve it to a RepId, and stop if it is RepId.Invalid. After
 * that, each action makes a single call on the code review query. Actions that take a JSON body
 * check ModelState before authenticating, so a malformed body is rejected even when the token is
 * missing. Results come back as JSON, Ok or an Errors-built body, and any exception is caught and
 * turned into an error response.
 */
using System;
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Controllers.Authentication;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class CodeReviewsController : Controller
    {
        /// <summary>
        /// All three dependencies are supplied through the constructor and kept in readonly fields
        /// shared by every action.
        /// </summary>
        public CodeReviewsController(
            IRepositoriesQuery repositoriesQuery,
            ICodeReviewsQuery codeReviewsQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mCodeReviewsQuery = codeReviewsQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// When the filter is absent from the request, the default is AssignedToMe. It is passed to
        /// the query without further checks.
        /// </summary>
        [HttpGet]
        public IActionResult GetAll(
            string repoName,
            CodeReviewFilter filter = CodeReviewFilter.AssignedToMe)
        {
            try
            {
                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                var seid = new SEID(user.Seid, false);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                return Json(mCodeReviewsQuery.GetAll(repId, filter, seid));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpGet]
        public IActionResult Get(string repoName, int codeReviewId)
        {
            try
            {
                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                var seid = new SEID(user.Seid, false);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // The query result is serialized as returned. Failures before this point still use
                // the shared repository and token errors.
                return Json(mCodeReviewsQuery.Get(repId, codeReviewId, seid));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPost]
        public IActionResult Create(string repoName, [FromBody] CreateCodeReviewModel model)
        {
            try
            {
                // ModelState reflects binding and validation of the JSON body into
                // CreateCodeReviewModel. Its errors are returned before any token or repository
                // work is done.
                if (!ModelState.IsValid)
                {
                    return Errors.BuildInvalidModelStateError(ModelState);
                }

                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                var seid = new SEID(user.Seid, false);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // The query reports failure with the sentinel -1. In that case the message is
                // filled in from the Type and Spec of model.Object, naming the object the review
                // was meant for.
                var reviewId = mCodeReviewsQuery.Create(repId, model, seid);

                if (reviewId == -1)
                {
                    return Errors.BuildBadRequestError(
                        "The {0} {1} cannot be found.", model.Object.Type, model.Object.Spec);
                }

                // Any id other than -1 is the new review's number, and it alone forms the JSON
                // body.
                return Json(reviewId);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPut]
        public IActionResult Update(string repoName, int codeReviewId, [FromBody] UpdateCodeReviewModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return Errors.BuildInvalidModelStateError(ModelState);
                }

                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                var seid = new SEID(user.Seid, false);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // Update reports success as a bool. False becomes a 400 bad request naming the
                // review id, not a 404.
                var result = mCodeReviewsQuery.Update(repId, codeReviewId, model, seid);

                if (!result)
                {
                    return Errors.BuildBadRequestError(
                        "The code review {0} was not found.", codeReviewId);
                }

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpDelete]
        public IActionResult Remove(string repoName, int codeReviewId)
        {
            try
            {
                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                var seid = new SEID(user.Seid, false);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // The query's outcome is not inspected here: Ok is returned whenever Remove
                // completes without throwing.
                mCodeReviewsQuery.Remove(repId, codeReviewId, seid);

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPost]
        public IActionResult CreateComment(string repoName, int codeReviewId, [FromBody] CreateCodeReviewCommentModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return Errors.BuildInvalidModelStateError(ModelState);
                }

                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                var seid = new SEID(user.Seid, false);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // The new comment's id is returned as JSON directly. Unlike Create, no sentinel
                // value is checked.
                var commentId = mCodeReviewsQuery.CreateComment(repId, codeReviewId, model, seid);
                return Json(commentId);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPut]
        public IActionResult UpdateComment(string repoName, int codeReviewCommentId, [FromBody] UpdateCodeReviewCommentModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return Errors.BuildInvalidModelStateError(ModelState);
                }

                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                var seid = new SEID(user.Seid, false);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // Only NewComment from the body reaches the query. The comment is addressed by its
                // own id alone, without the id of its review.
                var result = mCodeReviewsQuery.UpdateComment(repId, codeReviewCommentId, model.NewComment, seid);

                if (!result)
                {
                    // A false result is answered as a bad request that quotes the comment id,
                    // mirroring how Update reports a missing review.
                    return Errors.BuildBadRequestError(
                        "The code review comment {0} was not found.", codeReviewCommentId);
                }

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpDelete]
        public IActionResult RemoveComment(string repoName, int codeReviewCommentId)
        {
            try
            {
                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                var seid = new SEID(user.Seid, false);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // As with Remove, Ok follows any call that does not throw.
                mCodeReviewsQuery.RemoveComment(repId, codeReviewCommentId, seid);
                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly ICodeReviewsQuery mCodeReviewsQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
