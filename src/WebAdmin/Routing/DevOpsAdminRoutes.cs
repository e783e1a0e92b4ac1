/*
 * Registers every route of the DevOps admin area: API keys, dashboard, intro, mergebots and their
 * types, plugs and their types, and type info pages. Each call goes through MapAdminAreaRoute,
 * which puts "devops/" in front of the template and "devops-" in front of the route name, so short
 * names such as "default" here do not clash with the same names in other areas. Build adds the
 * bare-area default first, then each group in a fixed order. Routes are tried in the order they
 * are added, so a few fixed URLs are registered ahead of parameter routes that would also match
 * them.
 */
using System;
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal class DevOpsAdminRoutes
    {
        /// <summary>
        /// Passed as the area of every route in this class; MapAdminAreaRoute lowercases it for the
        /// URL and the route name, so "DevOps" becomes "devops/..." and "devops-...".
        /// </summary>
        private const string AREA_NAME = "DevOps";

        internal static void Build(IRouteBuilder routes)
        {
            // An empty template maps the bare path "devops" to Dashboard/Index, the same action
            // that "devops/dashboard" reaches in the dashboard group.
            routes.MapAdminAreaRoute(AREA_NAME, "default", String.Empty, "Dashboard", "Index");

            // The groups share one route collection, so this call order is also the order in which
            // their routes are tried wherever templates from different groups could overlap.
            BuildApiKeysRoutes(routes);
            BuildDashboardRoutes(routes);
            BuildIntroRoutes(routes);
            BuildMergebotsRoutes(routes);
            BuildPlugsRoutes(routes);
            BuildLearnMoreRoutes(routes);
        }

        private static void BuildApiKeysRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(AREA_NAME, "api-keys-index", "api-keys", "ApiKeys", "Index");

            routes.MapAdminAreaRoute(AREA_NAME, "api-keys-generate-id", "api-keys/id/generate", 
                                     "ApiKeys", "GenerateApiKeyId");
            // Added before the {apiKey} connection route so that "devops/api-keys/all/connection"
            // reaches GetAllConnApiKey instead of GetConnApiKey with apiKey "all".
            routes.MapAdminAreaRoute(AREA_NAME, "api-keys-get-all-conn", "api-keys/all/connection", 
                                     "ApiKeys", "GetAllConnApiKey");
            // {apiKey} takes exactly one segment; the create and delete routes below add a literal
            // segment after "connection", so they never compete with this one.
            routes.MapAdminAreaRoute(AREA_NAME, "api-keys-get-conn", "api-keys/{apiKey}/connection", 
                                     "ApiKeys", "GetConnApiKey");
            routes.MapAdminAreaRoute(AREA_NAME, "api-keys-create-conn", "api-keys/{apiKey}/connection/create", 
                                     "ApiKeys", "CreateConnApiKey");
            routes.MapAdminAreaRoute(AREA_NAME, "api-keys-delete-conn", "api-keys/{apiKey}/connection/delete", 
                                     "ApiKeys", "DeleteConnApiKey");

            // Added before the {apiKey} user route for the same reason as the "all/connection"
            // route: "all" must not be read as a key.
            routes.MapAdminAreaRoute(AREA_NAME, "api-keys-get-all-user", "api-keys/all/user", 
                                     "ApiKeys", "GetAllUserApiKey");
            routes.MapAdminAreaRoute(AREA_NAME, "api-keys-get-user", "api-keys/{apiKey}/user", 
                                     "ApiKeys", "GetUserApiKey");
            routes.MapAdminAreaRoute(AREA_NAME, "api-keys-create-user", "api-keys/user/create", 
                                     "ApiKeys", "CreateUserApiKey");
            // "api-keys/user/edit" cannot match "api-keys/{apiKey}/user", because that route needs
            // the literal "user" as its third segment and gets "edit" instead.
            routes.MapAdminAreaRoute(AREA_NAME, "api-keys-edit-user", "api-keys/user/edit", 
                                     "ApiKeys", "EditUserApiKey");
            routes.MapAdminAreaRoute(AREA_NAME, "api-keys-delete-user", "api-keys/{apiKey}/user/delete", 
                                     "ApiKeys", "DeleteUserApiKey");

            // Registered before the {apiKey} form route below, so "devops/keys/user/new" reaches
            // NewUserApiKey and any other last segment, such as "devops/keys/user/k1", is taken as
            // apiKey "k1".
            routes.MapAdminAreaRoute(AREA_NAME, "form-api-keys-create-user", "keys/user/new", "ApiKeys", "NewUserApiKey");
            // EditUserApiKey is reachable by two URLs: "devops/api-keys/user/edit" with no key in
            // the path, and this form URL with the key as the last segment.
            routes.MapAdminAreaRoute(AREA_NAME, "form-api-keys-edit-user", "keys/user/{apiKey}", 
                                     "ApiKeys", "EditUserApiKey");
        }

        private static void BuildDashboardRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(AREA_NAME, "dashboard-index", "dashboard", "Dashboard", "Index");

            // The trailing "?" makes daysago optional: "devops/dashboard/daily-report/bot1"
            // matches with no daysago value, and "devops/dashboard/daily-report/bot1/3" gives
            // mergebotName "bot1" and daysago "3".
            routes.MapAdminAreaRoute(AREA_NAME, "dashboard-daily-report",
                                     "dashboard/daily-report/{mergebotName}/{daysago?}",
                                     "Dashboard", "DailyMergeReport");

            // The start and stop routes carry no bot or plug name in the path, so the action gets
            // its target from the request some other way.
            routes.MapAdminAreaRoute(AREA_NAME, "dashboard-start-mergebot", "dashboard/start-mergebot",
                                     "Dashboard", "StartMergebot");
            routes.MapAdminAreaRoute(AREA_NAME, "dashboard-stop-mergebot", "dashboard/stop-mergebot",
                                     "Dashboard", "StopMergebot");
            routes.MapAdminAreaRoute(AREA_NAME, "dashboard-start-plug", "dashboard/start-plug",
                                     "Dashboard", "StartPlug");
            routes.MapAdminAreaRoute(AREA_NAME, "dashboard-stop-plug", "dashboard/stop-plug",
                                     "Dashboard", "StopPlug");

            // The two partial routes are plain fixed paths under "devops/dashboard".
            routes.MapAdminAreaRoute(AREA_NAME, "dashboard-mergebot-partial", "dashboard/mergebot-partial",
                                     "Dashboard", "MergebotPartial");
            routes.MapAdminAreaRoute(AREA_NAME, "dashboard-plug-partial", "dashboard/plug-partial",
                                     "Dashboard", "PlugPartial");
        }

        private static void BuildIntroRoutes(IRouteBuilder routes)
        {
            // A single fixed page at "devops/intro".
            routes.MapAdminAreaRoute(AREA_NAME, "intro-index", "intro", "Intro", "Index");
        }

        private static void BuildMergebotsRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(AREA_NAME, "mergebots-index", "mergebots", "Mergebots", "Index");

            // Mergebot types live under a separate "mergebottypes" prefix, so none of these
            // templates can be taken by the {mergebotName} routes under "mergebots".
            routes.MapAdminAreaRoute(AREA_NAME, "mergebottypes-custom-new", "mergebottypes/custom/new",
                                     "Mergebots", "AddCustomMergebotType");

            routes.MapAdminAreaRoute(AREA_NAME, "mergebots-new-config-session", "mergebots/new/",
                                     "Mergebots", "NewMergebotConfigSession");

            // One segment after "new" is taken as mergebotTypeName, e.g. "devops/mergebots/new/x"
            // gives mergebotTypeName "x".
            routes.MapAdminAreaRoute(AREA_NAME, "mergebots-new-config-session-restore", "mergebots/new/{mergebotTypeName}",
                                     "Mergebots", "NewMergebot");

            routes.MapAdminAreaRoute(AREA_NAME, "mergebots-edit", "mergebots/edit/{mergebotName}",
                                     "Mergebots", "EditMergebot");

            routes.MapAdminAreaRoute(AREA_NAME, "mergebots-new-save-session", "mergebots/session/savenew",
                                     "Mergebots", "SaveNewMergebotSession");

            routes.MapAdminAreaRoute(AREA_NAME, "mergebots-edit-save-session", "mergebots/session/saveedit",
                                     "Mergebots", "SaveEditMergebotSession");

            routes.MapAdminAreaRoute(AREA_NAME, "mergebottypes-edit-save-session", "mergebottypes/session/saveedit",
                                     "Mergebots", "SaveEditCustomMergebotType");

            routes.MapAdminAreaRoute(AREA_NAME, "mergebottypes-custom-edit", "mergebottypes/custom/edit/{mergebotTypeName}",
                                     "Mergebots", "EditCustomMergebotType");

            routes.MapAdminAreaRoute(AREA_NAME, "mergebottypes-custom-delete", "mergebottypes/custom/{mergebotTypeName}/delete",
                                     "Mergebots", "DeleteCustomMergebotType");

            // Three segments ending in the literal "delete": "devops/mergebots/session/savenew"
            // does not match because its last segment is "savenew".
            routes.MapAdminAreaRoute(AREA_NAME, "mergebots-delete", "mergebots/{mergebotName}/delete",
                                     "Mergebots", "DeleteMergebot");

            // "random-name" and "log" are two-segment paths, so they never reach the three-segment
            // {mergebotName} routes above.
            routes.MapAdminAreaRoute(AREA_NAME, "mergebots-random-name", "mergebots/random-name",
                                     "Mergebots", "GetRandomBotName");

            routes.MapAdminAreaRoute(AREA_NAME, "mergebots-log", "mergebots/log", "Mergebots", "GetLog");
        }

        private static void BuildPlugsRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(AREA_NAME, "plugs-index", "plugs", "Plugs", "Index");

            routes.MapAdminAreaRoute(AREA_NAME, "plugs-types-custom-new", "plugs/types/custom/new",
                                     "Plugs", "AddCustomPlugType");

            routes.MapAdminAreaRoute(AREA_NAME, "plugs-types-custom-edit", "plugs/types/custom/{plugTypeName}/edit",
                                     "Plugs", "EditCustomPlugType");

            // Only a third segment of exactly "edit" matches, so
            // "devops/plugs/edit/checkconnection" further down is not read as plugName "edit".
            routes.MapAdminAreaRoute(AREA_NAME, "plugs-edit", "plugs/{plugName}/edit", 
                                     "Plugs", "EditPlug");

            routes.MapAdminAreaRoute(AREA_NAME, "plugs-types-edit-save-session", "plugs/types/save-session/edit",
                                     "Plugs", "SaveEditCustomPlugType");

            routes.MapAdminAreaRoute(AREA_NAME, "plugs-types-custom-delete", "plugs/types/custom/{plugTypeName}/delete",
                                     "Plugs", "DeleteCustomPlugType");

            routes.MapAdminAreaRoute(AREA_NAME, "plugs-delete", "plugs/{plugName}/delete",
                                     "Plugs", "DeletePlug");

            routes.MapAdminAreaRoute(AREA_NAME, "plugs-log", "plugs/log", "Plugs", "GetLog");

            // Registered before the optional plugTypeName below, which would take "checkconnection".
            routes.MapAdminAreaRoute(AREA_NAME, "plugs-new-checkconnection", "plugs/new/checkconnection",
                                     "Plugs", "CheckPlugConnectionForCreation");

            // The optional plugTypeName lets "devops/plugs/new" and "devops/plugs/new/x" both
            // reach NewPlug, the second with plugTypeName "x".
            routes.MapAdminAreaRoute(AREA_NAME, "plugs-new-from-scratch", "plugs/new/{plugTypeName?}", "Plugs", "NewPlug");
            // Also reaches NewPlug but adds plugType: "devops/plugs/new/category/t1/x" gives
            // plugType "t1" and plugTypeName "x". Having four or five segments after the prefix,
            // it never overlaps the route above, which takes at most three.
            routes.MapAdminAreaRoute(AREA_NAME, "plugs-new-from-mergebot", "plugs/new/category/{plugType}/{plugTypeName?}",
                                     "Plugs", "NewPlug");

            // The second segment "api-key" differs from "new", so this path is not taken by the
            // NewPlug routes.
            routes.MapAdminAreaRoute(AREA_NAME, "plugs-new-api-key", "plugs/api-key/new", "Plugs", "NewAPIKey");

            routes.MapAdminAreaRoute(AREA_NAME, "plugs-edit-checkconnection", "plugs/edit/checkconnection",
                                     "Plugs", "CheckPlugConnectionForEdition");
        }

        private static void BuildLearnMoreRoutes(IRouteBuilder routes)
        {
            // The learn-more pages sit under "mergebots/types" and "plugs/types"; {name} takes one
            // segment, as in "devops/mergebots/types/x/info".
            routes.MapAdminAreaRoute(AREA_NAME, "mergebot-type-info", "mergebots/types/{name}/info",
                                     "LearnMore", "Mergebot");
            routes.MapAdminAreaRoute(AREA_NAME, "plug-type-info", "plugs/types/{name}/info",
                                     "LearnMore", "Plug");
        }
    }
}
