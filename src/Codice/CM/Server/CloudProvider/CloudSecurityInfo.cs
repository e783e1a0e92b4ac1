/*
 * Splits a security configuration string into an access token and a service base URI, and uses a
 * built-in default URI when no usable one is given.
 */
using System;

namespace Codice.CM.Server.CloudProvider
{
    internal class CloudSecurityInfo
    {
        internal readonly string Token;
        internal readonly Uri Uri;

        internal static CloudSecurityInfo Parse(string securityConfig)
        {
            securityConfig = securityConfig.Trim();

            string token = securityConfig;
            string uri = null;

            // The string is split at the first space only. "abc  u", where u is a well-formed
            // absolute URI, gives token "abc" and URI u; "abc notauri" keeps token "abc" but takes
            // the default.
            int idx = securityConfig.IndexOf(' ');
            if (idx != -1)
            {
                token = securityConfig.Remove(idx).Trim();
                uri = securityConfig.Substring(idx + 1).Trim();
            }

            if (string.IsNullOrEmpty(uri) || !Uri.IsWellFormedUriString(uri, UriKind.Absolute))
                uri = DEFAULT_URI;

            return new CloudSecurityInfo(token, new Uri(uri));
        }

        CloudSecurityInfo(string token, Uri uri)
        {
            Token = token;
            Uri = uri;
        }

        const string DEFAULT_URI = "https://www.vcs-cloud.example/";
    }
}
