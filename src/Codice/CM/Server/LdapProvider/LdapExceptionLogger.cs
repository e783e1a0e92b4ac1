/*
 * Formats an exception into one error log line, prefixed with an optional description. For an
 * LdapException it appends the result code, the server's message and the inner exception's
 * message. The message goes to the error level and the stack trace only to the debug level.
 */
using System;

using Novell.Directory.Ldap;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.LdapProvider
{
    internal static class LdapExceptionLogger
    {
        internal static void LogError(Exception ex)
        {
            LogError(ex, string.Empty);
        }

        /// <summary>
        /// Description Bind failed with message X gives a line starting Bind failed. X, while a
        /// null or empty description leaves just X.
        /// </summary>
        internal static void LogError(Exception ex, string description)
        {
            string message;

            if (string.IsNullOrEmpty(description))
                message = ex.Message;
            else
                message = string.Format("{0}. {1}", description, ex.Message);

            LdapException ldapEx = ex as LdapException;

            if (ldapEx != null)
            {
                message += string.Format(
                    ". Code:{0}. Server message:'{1}'. Root error:'{2}'.",
                    ldapEx.ResultCode, ldapEx.LdapErrorMessage, GetRootErrorMessage(ldapEx));
            }

            LogException(message, ex.StackTrace);
        }

        static void LogException(string message, string stackTrace)
        {
            mLog.ErrorFormat("Error: {0}", message);
            mLog.DebugFormat("StackTrace: {0}", stackTrace);
        }

        /// <summary>
        /// Returns an empty string when there is no inner exception, so the Root error part then
        /// reads ''.
        /// </summary>
        static string GetRootErrorMessage(LdapException ldapEx)
        {
            if (ldapEx.InnerException != null)
                return ldapEx.InnerException.Message;

            return string.Empty;
        }

        static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }
}
