/*
 * Writes Cloud API request and error messages through one shared logger named CloudApi.
 */
using System;

using Codice.LogWrapper;

namespace WebAdmin.CloudApi.Controllers
{
    static class CloudApiLog
    {
        static readonly ILog mLog = LogManager.GetLogger("CloudApi");

        /// <summary>
        /// Extra strings are joined with spaces after a colon, so extras "id=3" and "x" give
        /// "...for organization 'org1': id=3 x". A null or empty extras array adds nothing after
        /// the closing quote.
        /// </summary>
        internal static void Request(string organization, string method, params string[] extraInfo)
        {
            mLog.InfoFormat(
                "Received new '{0}' request for organization '{1}'{2}",
                method,
                organization,
                extraInfo == null || extraInfo.Length == 0 ?
                    string.Empty :
                    ": " + string.Join(" ", extraInfo));
        }

        /// <summary>
        /// Logs only the method name as a warning; the stack trace goes to debug level.
        /// </summary>
        internal static void Exception(Exception ex, string method)
        {
            mLog.WarnFormat(
                "There was an error processing Cloud Organziation request '{0}'", method);

            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
        }
    }
}
