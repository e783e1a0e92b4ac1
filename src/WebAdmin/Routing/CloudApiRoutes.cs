/*
 * Registers the cloud REST API routes on an IRouteBuilder, each through MapCloudApiRoute with a
 * route name, a URL template, a controller and an action. Build is the only entry point; it calls
 * private extension methods that each add one group of routes and return the same builder, so the
 * groups chain in a fixed order. All templates start with organizations, most of them under
 * organizations/{organization}, and several routes reuse an identical template with a different
 * action.
 */
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal static class CloudApiRoutes
    {
        /// <summary>
        /// The chain order is the registration order, which decides which route is tried first when
        /// more than one template fits a URL.
        /// </summary>
        internal static void Build(IRouteBuilder routes)
        {
            routes
                .AddOrganizationRoutes()
                .AddUsageRoutes()
                .AddUserRoutes()
                .AddGroupRoutes()
                .AddLockRulesRoutes()
                .AddMergeRulesRoutes();
        }

        static IRouteBuilder AddOrganizationRoutes(this IRouteBuilder routes)
        {
            // The last three routes share the template organizations/{organization}, so the
            // template alone does not choose among Edit, GetOrganization and Erase; changing one
            // of these templates separates it from the other two.
            return routes
                .MapCloudApiRoute(
                    "createOrganization", "organizations",
                    "CloudOrganization", "CreateOrganization")

                .MapCloudApiRoute(
                    "editOrganization", "organizations/{organization}",
                    "CloudOrganization", "Edit")

                .MapCloudApiRoute(
                    "getOrganization", "organizations/{organization}",
                    "CloudOrganization", "GetOrganization")

                .MapCloudApiRoute(
                    "eraseOrganization", "organizations/{organization}",
                    "CloudOrganization", "Erase");
        }

        static IRouteBuilder AddUsageRoutes(this IRouteBuilder routes)
        {
            // The literal segment calculate-usage also fits the organizations/{organization}
            // template added earlier by AddOrganizationRoutes, so which route handles
            // organizations/calculate-usage depends on the constraints each route carries and on
            // registration order.
            return routes
                .MapCloudApiRoute(
                    "getOrganizationUsage", "organizations/{organization}/usage",
                    "CloudOrganization", "GetOrganizationUsage")

                .MapCloudApiRoute(
                    "calculateOrganizationsUsage", "organizations/calculate-usage",
                    "CloudOrganization", "CalculateOrganizationsUsage")

                .MapCloudApiRoute(
                    "calculateOrganizationsUsageSummary", "organizations/calculate-usage/summary",
                    "CloudOrganization", "CalculateOrganizationsUsageSummary");
        }

        static IRouteBuilder AddUserRoutes(this IRouteBuilder routes)
        {
            // Create, delete and update share one template, with the user name taken from the last
            // URL segment as {userName}.
            return routes
                .MapCloudApiRoute(
                    "createUser", "organizations/{organization}/users/{userName}",
                    "CloudOrganization", "CreateUser")

                .MapCloudApiRoute(
                    "deleteUser", "organizations/{organization}/users/{userName}",
                    "CloudOrganization", "DeleteUser")

                .MapCloudApiRoute(
                    "updateUser", "organizations/{organization}/users/{userName}",
                    "CloudOrganization", "UpdateUser");
        }

        static IRouteBuilder AddGroupRoutes(this IRouteBuilder routes)
        {
            // Membership templates nest under the parent group, users/{userName} for a user member
            // and groups/{childGroupName} for a nested group, and each add/remove pair shares one
            // template.
            return routes
                .MapCloudApiRoute(
                    "createGroup", "organizations/{organization}/groups/{groupName}",
                    "CloudOrganization", "CreateGroup")

                .MapCloudApiRoute(
                    "deleteGroup", "organizations/{organization}/groups/{groupName}",
                    "CloudOrganization", "DeleteGroup")

                .MapCloudApiRoute(
                    "renameGroup", "organizations/{organization}/groups/{groupName}",
                    "CloudOrganization", "RenameGroup")

                .MapCloudApiRoute(
                    "addUserToGroup", "organizations/{organization}/groups/{groupName}/members/users/{userName}",
                    "CloudOrganization", "AddUserToGroup")

                .MapCloudApiRoute(
                    "removeUserFromGroup", "organizations/{organization}/groups/{groupName}/members/users/{userName}",
                    "CloudOrganization", "RemoveUserFromGroup")

                .MapCloudApiRoute(
                    "addGroupToGroup", "organizations/{organization}/groups/{groupName}/members/groups/{childGroupName}",
                    "CloudOrganization", "AddGroupToGroup")

                .MapCloudApiRoute(
                    "removeGroupFromGroup", "organizations/{organization}/groups/{groupName}/members/groups/{childGroupName}",
                    "CloudOrganization", "RemoveGroupFromGroup");
        }

        static IRouteBuilder AddLockRulesRoutes(this IRouteBuilder routes)
        {
            // Both lock-rule routes use the LockRules controller and the same per-organization
            // template; only the action differs.
            return routes
                .MapCloudApiRoute(
                    "getLockRules", "organizations/{organization}/lockrules",
                    "LockRules", "GetOrganizationLockRules")

                .MapCloudApiRoute(
                    "updateGlobalLockRules", "organizations/{organization}/lockrules",
                    "LockRules", "UpdateOrganizationLockRules");
        }

        static IRouteBuilder AddMergeRulesRoutes(this IRouteBuilder routes)
        {
            // Same layout as the lock rules: one template per organization, with a get action and
            // a save action on the MergeRules controller.
            return routes
                .MapCloudApiRoute(
                    "getMergeRules", "organizations/{organization}/mergerules",
                    "MergeRules", "GetOrganizationMergeRules")

                .MapCloudApiRoute(
                    "saveMergeRules", "organizations/{organization}/mergerules",
                    "MergeRules", "SaveOrganizationMergeRules");
        }
    }
}
