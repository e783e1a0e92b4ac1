/*
 * Extension methods on ViewContext that return the CSS class "active" when the given area or
 * controller name matches the current route, ignoring case, and an empty string otherwise. A
 * layout can use them to mark the current navigation entry.
 */
using Microsoft.AspNetCore.Mvc.Rendering;

namespace WebAdmin.Helpers
{
    public static class LayoutHelpers
    {
        public static string ClassForArea(this ViewContext context, string areaName)
        {
            // areaName must not be null, since Equals is called on it. The same holds for
            // controllerName below.
            if (areaName.Equals(GetCurrentAreaName(context), System.StringComparison.OrdinalIgnoreCase))
            {
                return "active";
            }
            return string.Empty;
        }

        public static string ClassForController(this ViewContext context, string controllerName)
        {
            if (controllerName.Equals(GetCurrentControllerName(context), System.StringComparison.OrdinalIgnoreCase))
            {
                return "active";
            }
            return string.Empty;
        }

        static string GetCurrentAreaName(ViewContext context)
        {
            // A route with no area value yields an empty string, so only an empty areaName matches
            // it.
            if (context.RouteData.Values.TryGetValue("area", out var areaName))
            {
                return areaName.ToString();
            }
            return string.Empty;
        }

        static string GetCurrentControllerName(ViewContext context)
        {
            if (context.RouteData.Values.TryGetValue("controller", out var controllerName))
            {
                return controllerName.ToString();
            }
            return string.Empty;
        }
    }
}
