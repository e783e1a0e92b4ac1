/*
 * Extension methods on IRouteBuilder that the route classes use to register conventional routes
 * with fixed prefixes. Web API and cloud API routes get a versioned URL root and a route name
 * prefixed with their area; admin area routes get the lowercased area name in front of both
 * template and route name; MapAdminRoute adds a route with no area. The area routes go through the
 * ASP.NET Core MapAreaRoute, which fixes the area route value to the given name, so such a route
 * only reaches controllers of that area.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal static class RouteExtensions
    {
        private const string WEBAPI_V1_ROOT = "api/v1";
        private const string WEBAPI_AREA = "WebApi";

        private const string CLOUDAPI_V1_ROOT = "cloudapi/v1";
        private const string CLOUDAPI_AREA = "CloudApi";

        /// <summary>
        /// E.g. routeName "repos" and template "repos" become route name "WebApi-repos" and URL
        /// "api/v1/repos"; the route name is not lowercased, unlike admin area names.
        /// </summary>
        internal static void MapWebApiRoute(this IRouteBuilder routes,
                                            string routeName, string template, string controller, string action)
        {
            routes.MapAreaRoute($"{WEBAPI_AREA}-{routeName}", WEBAPI_AREA,
                                $"{WEBAPI_V1_ROOT}/{template}", new { controller, action });
        }

        /// <summary>
        /// Same scheme as MapWebApiRoute with the "cloudapi/v1" root and "CloudApi-" name prefix,
        /// but it returns the builder so calls can be chained.
        /// </summary>
        internal static IRouteBuilder MapCloudApiRoute(this IRouteBuilder routes,
                                            string routeName, string template, string controller, string action)
        {
            return routes.MapAreaRoute($"{CLOUDAPI_AREA}-{routeName}", CLOUDAPI_AREA,
                                $"{CLOUDAPI_V1_ROOT}/{template}", new { controller, action });
        }

        /// <summary>
        /// Turns a short template into a lowercased area path. E.g. area "Monitor", name
        /// "performance-index", template "performance" gives template "monitor/performance" and
        /// route name "monitor-performance-index"; an empty or null template gives just "monitor".
        /// areaName must not be null, since ToLowerInvariant is called on it.
        /// </summary>
        internal static void MapAdminAreaRoute(this IRouteBuilder routes, string areaName,
                                               string routeName, string template, string controller, string action)
        {
            var areaNameInLowerCase = areaName.ToLowerInvariant();
            var templateFinal = String.IsNullOrEmpty(template) ? areaNameInLowerCase : $"{areaNameInLowerCase}/{template}"; 
            routes.MapPrefixAreaRoute(areaName, routeName, templateFinal, controller, action);
        }

        private static void MapPrefixAreaRoute(this IRouteBuilder routes, string areaName,
                                               string routeName, string template, string controller, string action)
        {
            // The area name is lowercased again here for the route name, while the original casing
            // is passed as the area value itself.
            routes.MapAreaRoute($"{areaName.ToLowerInvariant()}-{routeName}", areaName, template, new { controller, action }); 
        }

        /// <summary>
        /// Registers a route with no area and no prefix, using the route name exactly as given.
        /// </summary>
        internal static void MapAdminRoute(this IRouteBuilder routes,
                                           string routeName, string template, string controller, string action)
        {
            routes.MapRoute(routeName, template, new { controller, action });
        }
    }
}
