/*
 * Computes diffs and returns each as JSON. A diff can be taken for a branch, a label, a changeset
 * or a pair of changesets, a shelve, a pair of revisions, or the xlinks under a path between two
 * changesets. Each action authenticates, builds a SEID, decodes and resolves the repository name,
 * and then calls the diff query. Branch, label, changeset and shelve diffs first check through the
 * matching query that the target exists, so a missing target gets its own not-found error.
 * BuildResult turns a null diff into a bad request. DiffChangesetGuid is the only action without
 * try/catch and answers with bare 401 or 404 codes.
 */
using System;
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;

using WebAdmin.WebApi.Controllers.Authentication;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class DiffController : Controller
    {
        public DiffController(
            IRepositoriesQuery repositoriesQuery,
            IBranchesQuery branchesQuery,
            ILabelsQuery labelsQuery,
            IChangesetsQuery changesetsQuery,
            IRevisionsQuery revisionsQuery,
            IDiffQuery diffQuery,
            IAuthenticateRequest authenticateRequest)
        {
            // Each injected query is stored for use by the actions that need it.
            mRepositoriesQuery = repositoriesQuery;
            mBranchesQuery = branchesQuery;
            mLabelsQuery = labelsQuery;
            mChangesetsQuery = changesetsQuery;
            mRevisionsQuery = revisionsQuery;
            mDiffQuery = diffQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        public IActionResult DiffBranch(string repoName, string branchName)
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

                // branchName is used as received, without the UrlDecode that was applied to
                // repoName.
                if (!mBranchesQuery.Exists(repId, branchName, seid))
                {
                    return Errors.BuildBranchNotFoundError(branchName);
                }

                // The diff query receives both the decoded repository name and its RepId.
                var model = mDiffQuery.DiffBranch(repoName, repId, branchName, seid);

                return BuildResult(model);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        public IActionResult DiffLabel(string repoName, string labelName)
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

                // Same pattern as DiffBranch: the label must exist before the diff is computed,
                // otherwise the error names the label.
                if (!mLabelsQuery.Exists(repId, labelName, seid))
                {
                    return Errors.BuildLabelNotFoundError(labelName);
                }

                var model = mDiffQuery.DiffLabel(repoName, repId, labelName, seid);

                return BuildResult(model);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// destination is optional. With source 5 and no destination, DiffChangeset(…, 5, …) diffs
        /// that changeset alone. With source 5 and destination 8, DiffChangesets(…, 5, 8, …)
        /// compares the two.
        /// </summary>
        public IActionResult DiffChangeset(string repoName, int source, int? destination)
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

                // source is checked before destination, so if both are missing the error reports
                // the source id.
                if (!mChangesetsQuery.Exists(repId, source, seid))
                {
                    return Errors.BuildChangesetNotFoundError(source);
                }

                if (!destination.HasValue)
                {
                    return BuildResult(mDiffQuery.DiffChangeset(repoName, repId, source, seid));
                }

                if (!mChangesetsQuery.Exists(repId, destination.Value, seid))
                {
                    return Errors.BuildChangesetNotFoundError(destination.Value);
                }

                return BuildResult(mDiffQuery.DiffChangesets(repoName, repId, source, destination.Value, seid));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        public IActionResult DiffChangesetGuid(string repoName, Guid csetGuid)
        {
            UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

            if (user == null)
            {
                return Unauthorized();
            }

            var seid = new SEID(user.Seid, false);

            repoName = WebUtility.UrlDecode(repoName);
            RepId repId = mRepositoriesQuery.GetId(repoName, seid);

            // The || short-circuits, so Exists is not called when the repository is invalid.
            // Either failure yields the same 404.
            if (repId.Equals(RepId.Invalid) || !mChangesetsQuery.Exists(repId, csetGuid, seid))
            {
                return NotFound();
            }

            return BuildResult(mDiffQuery.DiffChangeset(repoName, repId, csetGuid, seid));
        }

        public IActionResult DiffShelve(string repoName, int shelveId)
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

                // Shelves are looked up as changesets with the id negated. For example, shelveId 3
                // becomes csetId -3, while the not-found error still reports 3.
                var csetId = -shelveId;

                if (!mChangesetsQuery.Exists(repId, csetId, seid))
                {
                    return Errors.BuildShelveNotFoundError(shelveId);
                }

                return BuildResult(mDiffQuery.DiffChangeset(repoName, repId, csetId, seid));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        public IActionResult DiffRevisions(string repoName, int source, int destination, bool isSemantic)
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

                // No existence check is made for revisions. isSemantic is passed through
                // unchanged, and this call takes the RepId without the repository name.
                return BuildResult(mDiffQuery.DiffRevisions(repId, source, destination, isSemantic, seid));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        public IActionResult DiffXlinks(string repoName, int srcCsetId, int dstCsetId, string path)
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

                // A leading slash is prepended to the path before the query, so "src/lib" is
                // passed as "/src/lib".
                return BuildResult(mDiffQuery.DiffXlinks(repId, srcCsetId, dstCsetId, "/" + path, seid));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Shared by every diff action. A null model becomes a 400 with a fixed message; any other
        /// object is serialized as is.
        /// </summary>
        IActionResult BuildResult(object model)
        {
            if (model == null)
            {
                return Errors.BuildBadRequestError("The diff could not be calculated.");
            }

            return Json(model);
        }

        /// <summary>
        /// All seven are set once in the constructor.
        /// </summary>
        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IBranchesQuery mBranchesQuery;
        readonly ILabelsQuery mLabelsQuery;
        readonly IChangesetsQuery mChangesetsQuery;
        readonly IRevisionsQuery mRevisionsQuery;
        readonly IDiffQuery mDiffQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
