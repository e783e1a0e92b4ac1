/*
 * Keeps a browser cookie recording that the DevOps intro page was seen, so the dashboard stops
 * redirecting there.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace WebAdmin.DevOps.Controllers
{
    internal static class DevopsConfigurationCookies
    {
        internal static void SetIntroPageAsViewed(HttpResponse response)
        {
            CookieOptions options = new CookieOptions();
            // The maximum expiry makes the cookie persist rather than end with the browser
            // session.
            options.Expires = DateTimeOffset.MaxValue;

            response.Cookies.Append(IntroPageViewedCookieKey, "yes", options);
        }

        internal static bool IsIntroPageViewed(HttpRequest request)
        {
            // A missing cookie reads as null, which differs from "yes", so it counts as not
            // viewed.
            return request.Cookies[IntroPageViewedCookieKey] == "yes";
        }

        private static string IntroPageViewedCookieKey = "IntroPageViewed";
    }
}
