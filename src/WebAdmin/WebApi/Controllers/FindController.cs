/*
 * Serves find queries over HTTP: a free-form query returning any object type, and a combined query
 * that pairs code reviews with the branches they target. Both actions decode their inputs,
 * authenticate, resolve the repository and run the queries through FindControl. They then render
 * the rows with FindFormatter, optionally adding the comma-separated fields the caller requested.
 * Any step that produces no data short-circuits to an empty JSON array, while exceptions become an
 * exception error result.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

using Codice.CM.Common;

using WebAdmin.WebApi.Controllers.Find;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class FindController : Controller
    {
        public FindController(
            IRepositoriesQuery repositoriesQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet]
        public IActionResult Find(
            string repoName,
            [FromQuery] string query,
            [FromQuery] string queryDateFormat,
            [FromQuery] string fields)
        {
            try
            {
                repoName = WebUtility.UrlDecode(repoName);
                query = WebUtility.UrlDecode(query);
                fields = WebUtility.UrlDecode(fields);

                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                var seid = new SEID(userToken.Seid, false);
                var repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                List<string> extraFields = null;
                // Splitting on commas drops empty entries, so "name,owner,,date" yields name,
                // owner and date. A null or empty fields value leaves extraFields null rather than
                // an empty list.
                if (!string.IsNullOrEmpty(fields))
                    extraFields = new List<string>(fields.Split(
                        SEPARATOR.ToCharArray(), StringSplitOptions.RemoveEmptyEntries));

                var queryResult = FindControl.Find(repId, repoName, query, queryDateFormat, seid);
                // A query that failed spec resolution or returned nothing yields an empty JSON
                // array instead of an error.
                if (queryResult == null)
                    return Json(new JArray());

                var jsonResult = FindFormatter.GetJsonOutput(
                    repId,
                    userToken.Seid,
                    queryResult.Type,
                    queryResult.QueryResult,
                    extraFields);

                return Json(jsonResult);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpGet]
        public IActionResult FindBranchesWithReviews(
            string repoName,
            [FromQuery] string reviewConditions,
            [FromQuery] string branchConditions,
            [FromQuery] string queryDateFormat,
            [FromQuery] string fields)
        {
            try
            {
                repoName = WebUtility.UrlDecode(repoName);
                fields = WebUtility.UrlDecode(fields);

                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                var seid = new SEID(userToken.Seid, false);
                var repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The conditions are appended into the query text before the whole string is
                // URL-decoded. For example, review conditions "status='Open'" give "review where
                // TargetType='branch' and status='Open'".
                var reviewsQuery = WebUtility.UrlDecode(BuildReviewsQuery(reviewConditions));
                var branchesQuery = WebUtility.UrlDecode(BuildBranchesQuery(branchConditions));

                // The two queries run one after the other, and a null from either ends the request
                // with an empty JSON array.
                var queryResult = FindControl.Find(repId, repoName, reviewsQuery, queryDateFormat, seid);
                if (queryResult == null)
                    return Json(new JArray());

                var branchesQueryResult = FindControl.Find(repId, repoName, branchesQuery, queryDateFormat, seid);
                if (branchesQueryResult == null)
                    return Json(new JArray());

                var reviews = BuildReviews(queryResult.QueryResult);
                if (reviews == null)
                    return Json(new JArray());

                // Only reviews whose target branch appears in the branch query result survive the
                // join, so the branch conditions also filter the reviews.
                var reviewsWithBranches = JoinBranchesWithReviews(reviews, branchesQueryResult.QueryResult);
                if (reviewsWithBranches == null)
                    return Json(new JArray());

                List<string> extraFields = null;
                if (!string.IsNullOrEmpty(fields))
                    extraFields = new List<string>(fields.Split(
                        SEPARATOR.ToCharArray(), StringSplitOptions.RemoveEmptyEntries));

                var jsonResult = FindFormatter.FindBranchWithReviewFormatter.GetJsonOutput(
                    repId,
                    userToken.Seid,
                    reviewsWithBranches,
                    extraFields);

                return Json(jsonResult);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Each element is cast to ReviewInfo, so a list holding another type throws
        /// InvalidCastException, which reaches the action's catch.
        /// </summary>
        static IList<ReviewInfo> BuildReviews(System.Collections.IList queryResult)
        {
            if (queryResult == null)
                return null;

            var reviews = new List<ReviewInfo>(queryResult.Count);
            foreach (ReviewInfo review in queryResult)
                reviews.Add(review);

            return reviews;
        }

        static Dictionary<long, BranchInfo> BuildBranchesIndexedById(
            System.Collections.IList branchesQueryResult)
        {
            Dictionary<long, BranchInfo> result = new Dictionary<long, BranchInfo>(
                branchesQueryResult.Count);

            // Assigning through the indexer lets a repeated branch id overwrite the earlier entry
            // instead of throwing as Add would.
            foreach (BranchInfo branch in branchesQueryResult)
                result[branch.Id] = branch;

            return result;
        }

        IList<BranchWithReview> JoinBranchesWithReviews(
            IList<ReviewInfo> reviews,
            System.Collections.IList branchesQueryResult)
        {
            if (branchesQueryResult == null)
                return null;

            // An empty side returns null rather than an empty list, which the caller turns into an
            // empty JSON array.
            if (reviews.Count == 0 || branchesQueryResult.Count == 0)
                return null;

            var branchesById = BuildBranchesIndexedById(branchesQueryResult);

            IList<BranchWithReview> result = new List<BranchWithReview>();
            // Output follows review order, and a branch with several reviews appears once per
            // review.
            foreach (var review in reviews)
            {
                if (branchesById.ContainsKey(review.TargetId))
                {
                    result.Add(new BranchWithReview()
                    {
                        Review = review,
                        Branch = branchesById[review.TargetId]
                    });
                }
            }

            return result;
        }

        static string BuildReviewsQuery(string reviewConditions)
        {
            string result = "review where TargetType='branch'";

            if (string.IsNullOrEmpty(reviewConditions))
                return result;

            return result + " and " + reviewConditions;
        }

        static string BuildBranchesQuery(string branchConditions)
        {
            string result = "branch ";

            if (string.IsNullOrEmpty(branchConditions))
                return result;

            // With conditions "name='main'" this gives "branch  where name='main'", with two
            // spaces before where.
            return result + " where " + branchConditions;
        }

        /// <summary>
        /// Separator used to split the fields parameter into extra output columns.
        /// </summary>
        private const string SEPARATOR = ",";

        private readonly IRepositoriesQuery mRepositoriesQuery;
        private readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
