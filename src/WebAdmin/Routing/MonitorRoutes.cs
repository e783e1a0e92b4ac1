/*
 * Maps the Monitor area's three pages, performance, performance counters and active method calls,
 * each with an Index route and a "/refresh" route to its RefreshMonitor action. Every template is
 * prefixed with "monitor/" and every route name with "monitor-" by MapAdminAreaRoute. Build adds
 * the bare-area default first and then the three groups.
 */
using System;
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal class MonitorRoutes
    {
        private const string AREA_NAME = "Monitor";

        internal static void Build(IRouteBuilder routes)
        {
            // The bare path "monitor" opens Performance/Index, the same action reached by
            // "monitor/performance".
            routes.MapAdminAreaRoute(AREA_NAME, "default", String.Empty, "Performance", "Index");

            BuildActiveMethodCallsRoutes(routes);
            BuildPerformanceRoutes(routes);
            BuildPerformanceCountersRoutes(routes);
        }
        private static void BuildActiveMethodCallsRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(AREA_NAME, "active-method-calls-index", "active-method-calls",
                                     "ActiveMethodCalls", "Index");

            // Each refresh route is its page's path plus "/refresh", e.g.
            // "monitor/active-method-calls/refresh", so page and refresh URLs never overlap.
            routes.MapAdminAreaRoute(AREA_NAME, "active-method-calls-refresh", "active-method-calls/refresh",
                                     "ActiveMethodCalls", "RefreshMonitor");
        }

        private static void BuildPerformanceRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(AREA_NAME, "performance-index", "performance", "Performance", "Index");
            
            routes.MapAdminAreaRoute(AREA_NAME, "performance-refresh", "performance/refresh",
                                     "Performance", "RefreshMonitor");
        }

        private static void BuildPerformanceCountersRoutes(IRouteBuilder routes)
        {
            routes.MapAdminAreaRoute(AREA_NAME, "performance-counters-index", "performance-counters",
                                     "PerformanceCounters", "Index");
            
            routes.MapAdminAreaRoute(AREA_NAME, "performance-counters-refresh", "performance-counters/refresh",
                                     "PerformanceCounters", "RefreshMonitor");
        }
    }
}
