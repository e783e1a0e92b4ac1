/*
 * Builds every admin route: five area groups, each under its own lowercased area prefix, then the
 * account pages and the home routes without an area. Because the area routes carry a prefix such
 * as "devops/" or "monitor/", they never overlap the "account/..." paths or the empty home path.
 * The order of the calls in Build is the order in which these groups are tried.
 */
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal static class WebAdminRoutes
    {
        internal static void Build(IRouteBuilder routes)
        {
            // The home group is added last, after every area and account route.
            BuildConfigurationRoutes(routes);
            BuildDevopsRoutes(routes);
            BuildLicenseRoutes(routes);
            BuildMonitorRoutes(routes);
            BuildSupportRoutes(routes);
            BuildAccountRoutes(routes);
            BuildHomeRoutes(routes);
        }

        private static void BuildConfigurationRoutes(IRouteBuilder routes)
        {
            ConfigurationRoutes.Build(routes);
        }

        private static void BuildDevopsRoutes(IRouteBuilder routes)
        {
            DevOpsAdminRoutes.Build(routes);
        }

        private static void BuildLicenseRoutes(IRouteBuilder routes)
        {
            LicenseRoutes.Build(routes);
        }

        private static void BuildMonitorRoutes(IRouteBuilder routes)
        {
            MonitorRoutes.Build(routes);
        }

        private static void BuildSupportRoutes(IRouteBuilder routes)
        {
            SupportRoutes.Build(routes);
        }

        private static void BuildAccountRoutes(IRouteBuilder routes)
        {
            // Plain routes with no area: each path maps straight to an Account action, e.g.
            // "account/login" to Account/Login.
            routes.MapAdminRoute("account-index", "account", "Account", "Index");
            routes.MapAdminRoute("account-login", "account/login", "Account", "Login");
            routes.MapAdminRoute("account-logout", "account/logout", "Account", "Logout");
            routes.MapAdminRoute("account-register", "account/register", "Account", "Register");
        }

        private static void BuildHomeRoutes(IRouteBuilder routes)
        {
            routes.MapAdminRoute("error", "error", "Home", "Error");
            // The empty template matches only the site root "/", which opens Home/Index.
            routes.MapAdminRoute("home", string.Empty, "Home", "Index");
        }
    }
}
