/*
 * Rejects inactive users while users are loaded. The injected activator decides whether a user is
 * inactive. An inactive user is logged and causes a CmException with code SECURITY_USER_INACTIVE
 * carrying the user's data; an active user passes silently.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

using SecurityManager.Users;

namespace SecurityManager.License
{
    internal class InactiveSeidChecker : UserInfoLoader.InactiveSeidChecker
    {
        internal InactiveSeidChecker(ISeidActivator activator)
        {
            mActivator = activator;
        }

        void UserInfoLoader.InactiveSeidChecker.CheckInactive(SEID user)
        {
            // The check returns nothing: a user passes by not causing an exception.
            if (!mActivator.IsInactiveUser(user))
                return;

            mLog.InfoFormat("User inactive {0}", user.Data);

            throw new CmException("SECURITY_USER_INACTIVE", user.Data);
        }

        static readonly ILog mLog = LogManager.GetLogger("Security");

        ISeidActivator mActivator;
    }
}
