/*
 * Maps the License area onto one License controller under the "license/" URL prefix: the index
 * page, changing the license token, switching between the enterprise and team editions, and
 * uploading a license.
 */
using System;
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal class LicenseRoutes
    {
        private const string AREA_NAME = "License";
        private const string CONTROLLER_NAME = "License";

        internal static void Build(IRouteBuilder routes)
        {
            // Both "license" (empty template) and "license/index" reach Index; their route names
            // stay distinct as "license-default" and "license-index".
            routes.MapAdminAreaRoute(AREA_NAME, "default", String.Empty, CONTROLLER_NAME, "Index");

            routes.MapAdminAreaRoute(AREA_NAME, "index", "index", CONTROLLER_NAME, "Index");
            
            routes.MapAdminAreaRoute(AREA_NAME, "change-token", "change-token", CONTROLLER_NAME, "ChangeLicenseToken");

            // The edition switches share the "switch-type/" prefix and differ only in the last
            // literal segment.
            routes.MapAdminAreaRoute(AREA_NAME, "switch-to-enterprise", "switch-type/enterprise",
                                     CONTROLLER_NAME, "SwitchToEnterpriseEdition");

            routes.MapAdminAreaRoute(AREA_NAME, "switch-to-team", "switch-type/team",
                                     CONTROLLER_NAME, "SwitchToTeamEdition");

            routes.MapAdminAreaRoute(AREA_NAME, "upload-license", "upload", CONTROLLER_NAME, "UploadLicense");
        }

        private static void BuildApiKeysRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(AREA_NAME, "api-keys-index", "api-keys", "ApiKeys", "Index");
        }
    }
}
