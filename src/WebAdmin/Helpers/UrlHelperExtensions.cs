/*
 * Returns the current request's path followed by its query string, for example "/Network?x=1",
 * without scheme or host.
 */
using Microsoft.AspNetCore.Mvc;

namespace WebAdmin.Helpers
{
    public static class UrlHelperExtensions
    {
        public static string Current(this IUrlHelper urlHelper)
        {
            return urlHelper.ActionContext.HttpContext.Request.Path +
                urlHelper.ActionContext.HttpContext.Request.QueryString;
        }
    }
}
