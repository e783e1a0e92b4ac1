/*
 * Registers the Configuration area of the admin web UI: each MapAdminAreaRoute call binds a route
 * name and a URL template to a controller and action inside the area named by AREA_NAME. Build
 * first maps an empty template to Network/Index, so the area's root URL opens the network page. It
 * then calls one helper per settings section: network, authentication, storage, advanced, audit,
 * security, lock rules and merge rules. The helpers share nothing but the builder and the
 * constant, and each adds its routes in the order written, which is the order in which they are
 * tried.
 */
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    /// <summary>
    /// Holds only static members; Build is its entry point.
    /// </summary>
    internal class ConfigurationRoutes
    {
        internal static void Build(IRouteBuilder routes)
        {
            // The empty template fits only the bare root, not any deeper path, so this default
            // route does not take requests meant for the section routes below.
            routes.MapAdminAreaRoute(AREA_NAME, "default", 
                string.Empty, "Network", "Index");

            BuildNetworkRoutes(routes);
            BuildAuthenticationRoutes(routes);
            BuildStorageRoutes(routes);
            BuildAdvancedRoutes(routes);
            BuildAuditRoutes(routes);
            BuildSecurityRoutes(routes);
            BuildLockRoutes(routes);
            BuildMergeRulesRoutes(routes);
        }

        /// <summary>
        /// All three routes target the Network controller, which the default route above also
        /// points to; the page and its renderport and save actions share the network prefix.
        /// </summary>
        static void BuildNetworkRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "network-index",
                "network",
                "Network",
                "Index");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "network-render-port",
                "network/renderport",
                "Network",
                "RenderPort");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "network-save",
                "network/save",
                "Network",
                "Save");
        }

        /// <summary>
        /// Every route here targets the Authentication controller. Templates with a fixed action
        /// word (add-user, rename-user, reset-user-password, add-group, rename-group) carry no
        /// route parameter, while the edit and remove templates put the user or group in the URL as
        /// {name}.
        /// </summary>
        static void BuildAuthenticationRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-index",
                "authentication",
                "Authentication",
                "Index");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-change-mode",
                "authentication/change-mode",
                "Authentication",
                "ChangeAuthMode");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-save-ldap-settings",
                "authentication/ldap/settings",
                "Authentication",
                "SaveLdapSettings");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-generate-ldap-token",
                "authentication/ldap/generate-token",
                "Authentication",
                "GenerateLdapToken");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-test-connection",
                "authentication/test-connection",
                "Authentication",
                "TestConnection");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-add-user",
                "authentication/add-user",
                "Authentication",
                "AddUser");

            // authentication/user/{name} and authentication/user/{name}/remove differ in segment
            // count, so a user named remove still reaches EditUser through the shorter template.
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-up-edit-user",
                "authentication/user/{name}",
                "Authentication",
                "EditUser");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-up-rename-user",
                "authentication/rename-user",
                "Authentication",
                "RenameUser");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-up-reset-password",
                "authentication/reset-user-password",
                "Authentication",
                "ResetPassword");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-up-remove-user",
                "authentication/user/{name}/remove",
                "Authentication",
                "RemoveUser");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-up-add-group",
                "authentication/add-group",
                "Authentication",
                "AddGroup");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-up-edit-group",
                "authentication/group/{name}",
                "Authentication",
                "EditGroup");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-up-rename-group",
                "authentication/rename-group",
                "Authentication",
                "RenameGroup");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-up-remove-group",
                "authentication/group/{name}/remove",
                "Authentication",
                "RemoveGroup");

            // For both add-member routes {name} is the group receiving the member; the member
            // itself is not part of the template.
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-up-add-user-to-group",
                "authentication/group/{name}/add-user",
                "Authentication",
                "AddUserToGroup");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-up-add-group-to-group",
                "authentication/group/{name}/add-group",
                "Authentication",
                "AddGroupToGroup");

            // Removal templates carry two values: {group} is the group being edited and {name} is
            // the member taken out of it. For example,
            // authentication/group/dev-team/remove-user/user1 gives group = dev-team and name =
            // user1.
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-up-remove-user-from-group",
                "authentication/group/{group}/remove-user/{name}",
                "Authentication",
                "RemoveUserFromGroup");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "auth-up-remove-group-from-group",
                "authentication/group/{group}/remove-group/{name}",
                "Authentication",
                "RemoveGroupFromGroup");
        }

        /// <summary>
        /// Each storage engine has its own save URL and action (jet, sql, mysql, sql-server);
        /// change, migration progress and connection-string generation sit beside them on the
        /// Storage controller.
        /// </summary>
        static void BuildStorageRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "storage-index",
                "storage",
                "Storage",
                "Index");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "storage-change",
                "storage/change",
                "Storage",
                "Change");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "storage-save-jet",
                "storage/jet/save",
                "Storage",
                "SaveJet");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "storage-save-sql",
                "storage/sql/save",
                "Storage",
                "SaveSql");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "storage-save-mysql",
                "storage/mysql/save",
                "Storage",
                "SaveMySql");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "storage-save-sql-server",
                "storage/sql-server/save",
                "Storage",
                "SaveSqlServer");

            // storage/migration and storage/migration/query differ by one segment, so
            // MigrationProgress and QueryMigrationProgress never compete for the same URL.
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "storage-migration-progress",
                "storage/migration",
                "Storage",
                "MigrationProgress");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "storage-query-migration-progress",
                "storage/migration/query",
                "Storage",
                "QueryMigrationProgress");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "storage-generate-connection-string",
                "storage/connection-string",
                "Storage",
                "GenerateConnectionString");
        }

        /// <summary>
        /// Same page, render and save layout as the network section, here on the Advanced
        /// controller.
        /// </summary>
        static void BuildAdvancedRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "advanced-index",
                "advanced",
                "Advanced",
                "Index");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "advanced-render-trigger-variable",
                "advanced/trigger-variable",
                "Advanced",
                "RenderTriggerVariable");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "advanced-save",
                "advanced/save",
                "Advanced",
                "Save");
        }

        /// <summary>
        /// The audit section has only a page and a save action.
        /// </summary>
        static void BuildAuditRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "audit-index",
                "audit",
                "Audit",
                "Index");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "audit-save",
                "audit/save",
                "Audit",
                "Save");
        }

        /// <summary>
        /// Password change and admin reset are separate actions beside the security Index page.
        /// </summary>
        static void BuildSecurityRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "security-index",
                "security",
                "Security",
                "Index");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "security-change-password",
                "security/change-password",
                "Security",
                "ChangePassword");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "security-reset-admin",
                "security/reset-admin",
                "Security",
                "ResetAdmin");
        }

        /// <summary>
        /// Index page, a render-rule action and a save action; the merge-rules section below
        /// follows the same layout and adds attribute matching.
        /// </summary>
        static void BuildLockRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "lock-rules-index",
                "lock-rules",
                "LockRules",
                "Index");
            
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "lock-rules-render-lock-rule",
                "lock-rules/render-rule",
                "LockRules",
                "RenderLockRule");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "lock-rules-save",
                "lock-rules/save",
                "LockRules",
                "Save");
        }

        static void BuildMergeRulesRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "merge-rules-index",
                "merge-rules",
                "MergeRules",
                "Index");
            
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "merge-rules-render-merge-rule",
                "merge-rules/render-rule",
                "MergeRules",
                "RenderMergeRule");

            // The template is matched as literal text, so links and scripts calling
            // RenderAttributeMatching must use the segment spelled exactly as
            // render-atribute-matching.
            routes.MapAdminAreaRoute(
                AREA_NAME,
                "merge-rules-render-matching",
                "merge-rules/render-atribute-matching",
                "MergeRules",
                "RenderAttributeMatching");

            routes.MapAdminAreaRoute(
                AREA_NAME,
                "merge-rules-save",
                "merge-rules/save",
                "MergeRules",
                "Save");
        }

        /// <summary>
        /// Passed as the area to every route in this class, including the default route.
        /// </summary>
        const string AREA_NAME = "Configuration";
    }
}
