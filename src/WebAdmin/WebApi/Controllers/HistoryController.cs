/*
 * Serves the history of a path in a repository, read at a changeset that comes from an explicit
 * changeset id, a branch's head or a label. Each public action wraps its own way of finding that
 * changeset in a delegate and hands it to the shared Get. Get decodes the path, authenticates the
 * request, resolves the repository, calls the delegate and then queries the history. The delegates
 * return -1 for "not found", and every failure on this route answers with a bare 401 or 404 that
 * has no error body.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Server.WebSockets;
using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class HistoryController : Controller
    {
        public HistoryController(
            IRepositoriesQuery repositoriesQuery,
            IHistoryQuery historyQuery,
            IChangesetsQuery changesetsQuery,
            IBranchesQuery branchesQuery,
            ILabelsQuery labelsQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mHistoryQuery = historyQuery;
            mChangesetsQuery = changesetsQuery;
            mBranchesQuery = branchesQuery;
            mLabelsQuery = labelsQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet]
        public IActionResult GetFromChangeset(
            string repoName, int changesetId, string path)
        {
            // Returns the requested id only if the changeset exists in the resolved repository;
            // otherwise it returns -1, so Get answers 404.
            Func<RepId, SEID, int> getCsetId = (
                RepId repId,
                SEID seid) =>
            {
                return mChangesetsQuery.Exists(repId, changesetId, seid) ?
                    changesetId : -1;
            };

            return Get(repoName, getCsetId, path);
        }

        [HttpGet]
        public IActionResult GetFromBranch(
            string repoName, string branchName, string path)
        {
            Func<RepId, SEID, int> getCsetId = (
                RepId repId,
                SEID seid) =>
            {
                // The branch name is URL-decoded here, and GetBranchHeadChangeset adds a leading
                // slash, so "main" is looked up as "/main".
                return GetBranchHeadChangeset(repId,
                    WebUtility.UrlDecode(branchName),
                    seid);
            };

            return Get(repoName, getCsetId, path);
        }

        [HttpGet]
        public IActionResult GetFromLabel(
            string repoName, string labelName, string path)
        {
            Func<RepId, SEID, int> getCsetId = (
                RepId repId,
                SEID seid) =>
            {
                // Resolves to the changeset the label points at, or -1 when the label is not
                // found.
                return GetLabelChangeset(repId, labelName, seid);
            };

            return Get(repoName, getCsetId, path);
        }

        IActionResult Get(
            string repoName,
            Func<RepId, SEID, int> getCsetId,
            string path)
        {
            // The path is normalized before anything else; e.g. "src%2Fa.cs" becomes "/src/a.cs".
            path = GetFormattedPath(path);

            // A null token ends the request with a bare 401, before any repository lookup.
            UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

            if (user == null)
                return Unauthorized();

            SEID seid = new SEID(user.Seid);

            // The repository name is URL-decoded only for this lookup; a name that resolves to
            // RepId.Invalid answers 404.
            RepId repId = mRepositoriesQuery.GetId(
                WebUtility.UrlDecode(repoName), seid);

            if (repId.Equals(RepId.Invalid))
                return NotFound();

            // The delegate runs only after the repository is resolved, because it needs the repId
            // and the caller's seid.
            int changesetId = getCsetId(repId, seid);
            if (changesetId == -1)
                return NotFound();

            return GetResult(
                mHistoryQuery.Get(repId, changesetId, path, seid));
        }

        int GetBranchHeadChangeset(RepId repId, string branchName, SEID seid)
        {
            // Branches are looked up by a name that begins with a slash, so the caller's name gets
            // one prepended.
            BranchModel branch = mBranchesQuery.GetBranch(repId, "/" + branchName, seid);
            if (branch == null)
                return -1;

            return branch.HeadChangeset;
        }

        int GetLabelChangeset(RepId repId, string labelName, SEID seid)
        {
            LabelModel label = mLabelsQuery.GetLabel(repId, labelName, seid);
            if (label == null)
                return -1;

            return label.Changeset;
        }

        static string GetFormattedPath(string sourcePath)
        {
            // Example: "docs" becomes "/docs", while "/docs" is kept as it is.
            string path = WebUtility.UrlDecode(sourcePath);

            if (!path.StartsWith("/"))
                return "/" + path;

            return path;
        }

        IActionResult GetResult(IEnumerable<HistoryModel> result)
        {
            // Only a null history gives 404; an empty sequence is still returned as a JSON array.
            if (result == null)
                return NotFound();

            return Json(result);
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IHistoryQuery mHistoryQuery;
        readonly IBranchesQuery mBranchesQuery;
        readonly IChangesetsQuery mChangesetsQuery;
        readonly ILabelsQuery mLabelsQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
