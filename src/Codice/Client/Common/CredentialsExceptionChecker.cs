/*
 * Treats an exception as a credentials failure when it is an invalid-password or unknown-user
 * exception, or carries the INVALID_CREDENTIALS key.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class CredentialsExceptionChecker
    {
        public static bool IsCredentialsException(CmException ex)
        {
            return ex is CmInvalidPasswordException ||
                   ex is CmUserUnknownException ||
                   ex.KeyMessage == "INVALID_CREDENTIALS";
        }
    }
}
