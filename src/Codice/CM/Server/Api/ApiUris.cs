/*
 * Builds REST endpoint URIs. GetFullUri escapes each argument, formats it into a relative template
 * and resolves the result against a base URI. GetBaseUri returns the trimmed text of a
 * configuration file in the server directory when that file exists, and the built-in address when
 * it does not or cannot be read.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Server.Api
{
    public static class ApiUris
    {
        public static Uri GetFullUri(Uri baseUri, string partialUri, params string[] args)
        {
            // Each argument is data-escaped before formatting, so a value like "a b/c" goes in as
            // "a%20b%2Fc" and cannot add path segments or query parts.
            string[] msg = new string[args.Length];
            for (int i = 0; i < args.Length; ++i)
                msg[i] = Uri.EscapeDataString(args[i]);

            return new Uri(baseUri, string.Format(partialUri, msg));
        }

        public static string GetBaseUri()
        {
            string uriDebugFile = GetDebugUriFilePath();

            if (!File.Exists(uriDebugFile))
                return BASE_URI;

            try
            {
                return File.ReadAllText(uriDebugFile).Trim();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot read URI specified at '{0}'. Will default to {1}: {2}",
                    uriDebugFile, BASE_URI, ex.Message);

                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);

                return BASE_URI;
            }
        }

        static string GetDebugUriFilePath()
        {
            string defaultFilePath = Path.Combine(ServerPath.Get(), DEBUG_URI_FILE);

            return defaultFilePath;
        }

        const string DEBUG_URI_FILE = "apm.conf";

        static readonly string BASE_URI = "https://www.vcs-service.example";
        static readonly ILog mLog = LogManager.GetLogger("RestApi");
    }
}
