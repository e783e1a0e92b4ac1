/*
 * Maps the Support area onto one Support controller under "support/": the index page plus getting
 * and creating a bundle.
 */
using System;
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal class SupportRoutes
    {
        private const string AREA_NAME = "Support";
        private const string CONTROLLER_NAME = "Support";

        internal static void Build(IRouteBuilder routes)
        {
            // "support" and "support/index" both reach Index, under the route names
            // "support-default" and "support-index".
            routes.MapAdminAreaRoute(AREA_NAME, "default", String.Empty,  CONTROLLER_NAME, "Index");

            routes.MapAdminAreaRoute(AREA_NAME, "index", "index", CONTROLLER_NAME, "Index");

            routes.MapAdminAreaRoute(AREA_NAME, "get-bundle", "bundle", CONTROLLER_NAME, "GetBundle");
            
            routes.MapAdminAreaRoute(AREA_NAME, "create-bundle", "bundle/create", CONTROLLER_NAME, "CreateBundle");
        }
    }
}
