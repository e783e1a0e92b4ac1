/*
 * Static helpers that classify a request by its path prefix and register each family of routes:
 * the single-page app catch-all, the admin routes, the web API, the cloud API and the test reset
 * route. The build methods only forward to the route classes, so the order in which a caller
 * invokes them decides how the families are ordered against each other.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal static class Router
    {
        internal static bool IsApiRoute(HttpContext context)
        {
            // StartsWithSegments matches whole segments and ignores case, so "/api" and
            // "/API/v1/repos" match but "/apiary" does not, and neither does "/cloudapi".
            return context.Request.Path.StartsWithSegments(new PathString("/api"));
        }

        internal static bool IsCloudApiRoute(HttpContext context)
        {
            return context.Request.Path.StartsWithSegments(new PathString("/cloudapi"));
        }

        internal static bool IsSpaRoute(HttpContext context)
        {
            // Unlike the two checks above, this compares the raw path string by prefix rather than
            // by whole segments.
            return context.Request.Path.Value.StartsWith("/webui");
        }

        internal static void BuildSpaRoutes(IRouteBuilder routes)
        {
            // The catch-all {*url} also matches an empty rest, so "webui" and any path below it,
            // such as "webui/a/b", reach App/Index in the WebUI area.
            routes.MapAreaRoute("webui", "WebUI", "webui/{*url}", new { controller = "App", action = "Index" });
        }

        internal static void BuildAdminRoutes(IRouteBuilder routes)
        {
            WebAdminRoutes.Build(routes);
        }

        internal static void BuildWebApiRoutes(IRouteBuilder routes)
        {
            WebApiRoutes.Build(routes);
        }

        internal static void BuildCloudApiRoutes(IRouteBuilder routes)
        {
            CloudApiRoutes.Build(routes);
        }

        /// <summary>
        /// The test reset route is kept out of BuildWebApiRoutes, so "api/v1/reset" exists only
        /// when this method is called.
        /// </summary>
        internal static void BuildTestResetRoute(IRouteBuilder routes)
        {
            WebApiRoutes.BuildTestResetRoute(routes);
        }
    }
}
