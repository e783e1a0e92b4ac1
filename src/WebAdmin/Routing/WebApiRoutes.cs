/*
 * Registers the version 1 web API: MapWebApiRoute prefixes every template with "api/v1/" and every
 * route name with "WebApi-". Build adds repository browsing, login, items, history, annotate,
 * xlinks, diff, revisions, code reviews, users and DevOps routes; the DevOps group in turn adds
 * issue tracker and continuous integration routes. Routes are tried in the order they are added,
 * and many templates overlap or repeat, so registration order decides which action is tried first.
 * The test reset route is kept out of Build.
 */
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal static class WebApiRoutes
    {
        internal static void Build(IRouteBuilder routes)
        {
            // The full URL is "api/v1/repos" and the route name "WebApi-repos".
            routes.MapWebApiRoute("repos", "repos", "Repositories", "GetAll");

            // {repoName} takes exactly one segment in every repository route here, so the
            // repository name cannot contain "/".
            routes.MapWebApiRoute("branches", "repos/{repoName}/branches", "Branches", "GetAll");
            routes.MapWebApiRoute("main-branch", "repos/{repoName}/main-branch", "Branches", "GetMain");
            routes.MapWebApiRoute("changesets", "repos/{repoName}/changesets", "Changesets", "GetAll");

            // Same template as "label-create" in the DevOps group; since this one is added first,
            // Labels/GetAll is tried first for "repos/{repoName}/labels".
            routes.MapWebApiRoute("labels", "repos/{repoName}/labels", "Labels", "GetAll");

            routes.MapWebApiRoute("login", "login", "Login", "Login");
            // The extra "auth" segment keeps this apart from "revision-raw", which ends at "raw";
            // the int constraint means "revisions/12/raw/auth" matches but
            // "revisions/abc/raw/auth" does not.
            routes.MapWebApiRoute("revision-raw-login", 
                                  "repos/{repoName}/revisions/{revisionId:int}/raw/auth",
                                  "Login", "GetDownloadToken");

            // The current user profile is served by the Login controller at "api/v1/user", not by
            // the Users routes under "users/...".
            routes.MapWebApiRoute("currentUserProfile", "user", "Login", "GetCurrentUser");

            // These are two-segment paths, so they never reach the one-segment "login" route.
            routes.MapWebApiRoute("accessToken", "login/accesstoken", "Login", "AccessToken");
            routes.MapWebApiRoute("refreshToken", "login/refresh", "Login", "RefreshToken");

            routes.MapWebApiRoute("logout", "logout", "Login", "Logout");

            // The first four placeholders each match exactly one segment. The catch-all {*path}
            // takes the rest of the URL, so a path containing "/" matches this route.
            routes.MapWebApiRoute("items", "repos/{repoName}/{type}/{name}/items/{*path}", "Items", "Get");
            // changesetId must be an integer and path takes the rest, e.g.
            // "repos/r/changeset/7/history/src/a.cs" gives changesetId 7 and path "src/a.cs".
            routes.MapWebApiRoute("history-cset",
                                  "repos/{repoName}/changeset/{changesetId:int}/history/{*path}",
                                  "History", "GetFromChangeset");

            // Here the branch name takes a single segment, unlike the catch-all branch names used
            // by "diff-branch" and "branch".
            routes.MapWebApiRoute("history-branch",
                                  "repos/{repoName}/branch/{branchName}/history/{*path}",
                                  "History", "GetFromBranch");

            routes.MapWebApiRoute("history-label",
                                  "repos/{repoName}/label/{labelName}/history/{*path}",
                                  "History", "GetFromLabel");

            // Annotation takes an integer revision id and has no trailing path.
            routes.MapWebApiRoute(
                "annotate",
                "repos/{repoName}/revisions/{revisionId:int}/annotate",
                "Annotate",
                "Get"
            );

            // E.g. "repos/r/xlinks/5/lib/x" gives changesetId 5 and path "lib/x".
            routes.MapWebApiRoute(
                "xlink-data",
                "repos/{repoName}/xlinks/{changesetId:int}/{*path}",
                "Xlink",
                "GetData"
            );

            BuildDiffRoutes(routes);

            // "revision-data" and "revision-raw" share every segment but the last literal, so
            // "data" and "raw" pick the action.
            routes.MapWebApiRoute("revision-data",
                                  "repos/{repoName}/revisions/{revisionId:int}/data",
                                  "Revisions", "GetRevisionData");

            routes.MapWebApiRoute("revision-raw",
                                  "repos/{repoName}/revisions/{revisionId:int}/raw",
                                  "Revisions", "GetRevisionRaw");

            // These groups come after every route above, so where one of their templates also fits
            // an earlier route, such as "repos/{repoName}/labels" or "repos/{repoName}/branches",
            // the earlier route is tried first.
            BuildCodeReviewsRoutes(routes);
            BuildUsersRoutes(routes);
            BuildWebApiDevOpsRoutes(routes);
        }

        /// <summary>
        /// Kept out of Build so that "api/v1/reset" exists only when a caller registers it on
        /// purpose.
        /// </summary>
        internal static void BuildTestResetRoute(IRouteBuilder routes)
        {
            routes.MapWebApiRoute("testReset", "reset", "TestReset", "Reset");
        }

        private static void BuildDiffRoutes(IRouteBuilder routes)
        {
            // The catch-all lets branch names contain "/": "repos/r/diff/branch/main/task1" gives
            // branchName "main/task1".
            routes.MapWebApiRoute("diff-branch",
                                  "repos/{repoName}/diff/branch/{*branchName}",
                                  "Diff", "DiffBranch");

            // A label name takes one segment, so a path with more segments after "label/" does not
            // match.
            routes.MapWebApiRoute("diff-label",
                                  "repos/{repoName}/diff/label/{labelName}",
                                  "Diff", "DiffLabel");

            // A GUID segment fails the int constraint of the route below and an integer fails this
            // guid constraint, so the constraint alone chooses between the two changeset diff
            // routes.
            routes.MapWebApiRoute("diff-changeset-guid",
                                  "repos/{repoName}/diff/changeset/{csetGuid:guid}",
                                  "Diff", "DiffChangesetGuid");

            // destination is optional: "diff/changeset/5" gives source 5 with no destination,
            // "diff/changeset/5/9" gives source 5 and destination 9.
            routes.MapWebApiRoute("diff-changeset",
                                  "repos/{repoName}/diff/changeset/{source:int}/{destination:int?}",
                                  "Diff", "DiffChangeset");

            routes.MapWebApiRoute("diff-shelve",
                                  "repos/{repoName}/diff/shelve/{shelveId:int}",
                                  "Diff", "DiffShelve");

            // Unlike the changeset diff, both revision ids are required integers.
            routes.MapWebApiRoute("diff-revisions",
                                  "repos/{repoName}/diff/revision/{source:int}/{destination:int}",
                                  "Diff", "DiffRevisions");

            // E.g. "diff/xlink/3/8/lib" gives srcCsetId 3, dstCsetId 8 and path "lib".
            routes.MapWebApiRoute("diff-xlinks",
                                  "repos/{repoName}/diff/xlink/{srcCsetId:int}/{dstCsetId:int}/{*path}",
                                  "Diff", "DiffXlinks");
        }

        private static void BuildCodeReviewsRoutes(IRouteBuilder routes)
        {
            // The list route uses "codereviews" while the routes below use the singular
            // "codereview", so they never overlap.
            routes.MapWebApiRoute("codereviews",
                                  "repos/{repoName}/codereviews",
                                  "CodeReviews", "GetAll");

            // This route, "codereview-update" and "codereview-remove" share one template and
            // differ only in action; added in this order, Get is tried first.
            routes.MapWebApiRoute("codereview",
                                  "repos/{repoName}/codereview/{codeReviewId:int}",
                                  "CodeReviews", "Get");

            // Without an id segment, "repos/r/codereview" matches only this route.
            routes.MapWebApiRoute("codereview-create",
                                  "repos/{repoName}/codereview",
                                  "CodeReviews", "Create");

            routes.MapWebApiRoute("codereview-update",
                                  "repos/{repoName}/codereview/{codeReviewId:int}",
                                  "CodeReviews", "Update");

            routes.MapWebApiRoute("codereview-remove",
                                  "repos/{repoName}/codereview/{codeReviewId:int}",
                                  "CodeReviews", "Remove");

            routes.MapWebApiRoute("codereviewcomment-create",
                                  "repos/{repoName}/codereview/{codeReviewId:int}/comment",
                                  "CodeReviews", "CreateComment");

            // Update and remove share this template, with update tried first.
            routes.MapWebApiRoute("codereviewcomment-update",
                                  "repos/{repoName}/codereview/{codeReviewId:int}/comment/{codeReviewCommentId:int}",
                                  "CodeReviews", "UpdateComment");

            routes.MapWebApiRoute("codereviewcomment-remove",
                                  "repos/{repoName}/codereview/{codeReviewId:int}/comment/{codeReviewCommentId:int}",
                                  "CodeReviews", "RemoveComment");
        }

        private static void BuildWebApiDevOpsRoutes(IRouteBuilder routes)
        {
            routes.MapWebApiRoute("mergeto",
                                  "repos/{repoName}/mergeto",
                                  "MergeTo", "MergeTo");

            // Added before "merge-can-take-place", which would also match "mergeto/allowed/x" with
            // srcBranchName "allowed" and to "x"; here the catch-all gives srcBranchName "x", or
            // "main/task" for "mergeto/allowed/main/task".
            routes.MapWebApiRoute("mergeto-is-allowed",
                                  "repos/{repoName}/mergeto/allowed/{*srcBranchName}",
                                  "MergeTo", "IsAllowed");

            // Both route names lead to MergeTo/IsAllowed; this one takes exactly two segments,
            // e.g. "mergeto/main/release" gives srcBranchName "main" and to "release".
            routes.MapWebApiRoute("merge-can-take-place",
                                  "repos/{repoName}/mergeto/{srcBranchName}/{to}",
                                  "MergeTo", "IsAllowed");

            // A catch-all may match nothing, so "repos/r/branches" would fit here too; the
            // "branches" route added earlier in Build is tried first. "repos/r/branches/main/task"
            // gives branchName "main/task".
            routes.MapWebApiRoute("branch",
                                  "repos/{repoName}/branches/{*branchName}",
                                  "Branches", "Get");

            // Only an integer id matches; the list at "repos/{repoName}/changesets" was registered
            // earlier in Build.
            routes.MapWebApiRoute("changeset",
                                  "repos/{repoName}/changesets/{changesetId:int}",
                                  "Changesets", "Get");

            // E.g. "attributes/status/br/main/task" gives attributeName "status", targetType "br"
            // and targetName "main/task". targetType is required, so "attributes/status" falls to
            // the route below.
            routes.MapWebApiRoute("attribute-getvalue",
                                  "repos/{repoName}/attributes/{attributeName}/{targetType}/{*targetName}",
                                  "Attributes", "GetAttributeValue");

            routes.MapWebApiRoute("attribute-changevalue",
                                  "repos/{repoName}/attributes/{attributeName}",
                                  "Attributes", "ChangeAttributeValue");

            routes.MapWebApiRoute("attribute-create",
                                  "repos/{repoName}/attributes",
                                  "Attributes", "CreateAttribute");

            // Same template as the "labels" route added earlier in Build, which is tried first.
            routes.MapWebApiRoute("label-create",
                                  "repos/{repoName}/labels",
                                  "Labels", "Create");

            routes.MapWebApiRoute("label-get",
                                  "repos/{repoName}/labels/{labelName}",
                                  "Labels", "Get");

            // Shelve deletion uses the singular "shelve" and an integer id.
            routes.MapWebApiRoute("shelve-delete",
                                  "repos/{repoName}/shelve/{shelveId:int}",
                                  "Shelves", "Delete");

            routes.MapWebApiRoute("find",
                                  "repos/{repoName}/find",
                                  "Find", "Find");

            routes.MapWebApiRoute("find-branches-with-reviews",
                                  "repos/{repoName}/findbrancheswithreviews",
                                  "Find", "FindBranchesWithReviews");

            // Not under "repos": the full URL is "api/v1/notify/{notifierName}".
            routes.MapWebApiRoute("notify-message",
                                  "notify/{notifierName}",
                                  "Notify", "NotifyMessage");

            // Also outside "repos": "api/v1/mergereports/{mergebotName}".
            routes.MapWebApiRoute("mergereports-put",
                                  "mergereports/{mergebotName}",
                                  "MergeReports", "ReportMerge");

            // Issue tracker and CI routes are added last in the whole web API.
            BuildIssueTrackerRoutes(routes);
            BuildContinuousIntegrationRoutes(routes);
        }

        private static void BuildUsersRoutes(IRouteBuilder routes)
        {
            // Patch and get share this template; patch is added first and so tried first.
            routes.MapWebApiRoute("userprofile-patch",
                                  "users/{userName}/profile",
                                  "Users", "PatchUserProfile");

            routes.MapWebApiRoute("userprofile-get",
                                  "users/{userName}/profile",
                                  "Users", "GetUserProfile");

            // "users/profiletemplate" has two segments and the profile routes three, so they never
            // overlap.
            routes.MapWebApiRoute("profiletemplate-get",
                                  "users/profiletemplate",
                                  "Users", "GetProfileTemplate");
        }

        private static void BuildIssueTrackerRoutes(IRouteBuilder routes)
        {
            // Three segments ending in "checkconnection"; the other issue routes need four or five
            // segments.
            routes.MapWebApiRoute("issue-checkconnection",
                                  "issues/{issueTrackerName}/checkconnection",
                                  "Issues", "IsConnected");

            // Added before "issue-geturl", which has the same segment count: "issues/j/P/release"
            // is tried as CreateRelease before being read as taskNumber "release".
            routes.MapWebApiRoute("issue-createrelease",
                                  "issues/{issueTrackerName}/{projectKey}/release",
                                  "Issues", "CreateRelease");

            // Added before "issue-getfield", which also fits five segments:
            // "issues/j/P/release/1.0" is tried as GetReleaseTasks with releaseName "1.0" first.
            routes.MapWebApiRoute("issue-getreleasetasks",
                                  "issues/{issueTrackerName}/{projectKey}/release/{releaseName}",
                                  "Issues", "GetReleaseTasks");

            routes.MapWebApiRoute("issue-geturl",
                                  "issues/{issueTrackerName}/{projectKey}/{taskNumber}",
                                  "Issues", "GetIssueUrl");

            // Getting and setting a field share this template, with the get route tried first.
            routes.MapWebApiRoute("issue-getfield",
                                  "issues/{issueTrackerName}/{projectKey}/{taskNumber}/{fieldName}",
                                  "Issues", "GetIssueFieldValue");

            routes.MapWebApiRoute("issue-setfield",
                                  "issues/{issueTrackerName}/{projectKey}/{taskNumber}/{fieldName}",
                                  "Issues", "SetIssueFieldValue");
        }

        private static void BuildContinuousIntegrationRoutes(IRouteBuilder routes)
        {
            // This catch-all also fits every URL of the two CI routes below, so they are tried
            // only when this route does not handle the request. E.g. "ci/j/myplan/42" gives ciName
            // "j" and planPath "myplan/42" here.
            routes.MapWebApiRoute("ci-launchplan",
                                  "ci/{ciName}/{*planPath}",
                                  "ContinuousIntegration", "LaunchPlan");

            // Fits four segments exactly: "ci/j/myplan/42" gives planName "myplan" and executionId
            // "42".
            routes.MapWebApiRoute("ci-getstatus-deprecated",
                                  "ci/{ciName}/{planName}/{executionId}",
                                  "ContinuousIntegration", "GetStatusOfPlanName");

            // E.g. "ci/j/42/plan/a/b" gives executionId "42" and planPath "a/b", whereas the
            // launch route above would read the same URL as planPath "42/plan/a/b".
            routes.MapWebApiRoute("ci-getstatus-planpath",
                                  "ci/{ciName}/{executionId}/plan/{*planPath}",
                                  "ContinuousIntegration", "GetStatusOfPlanPath");
        }
    }
}
