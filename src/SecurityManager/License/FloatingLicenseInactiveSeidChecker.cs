/*
 * Hooks floating-license seats into the user loader's inactive-user check. Each user passed in
 * asks the shared FloatingLicenseControl to reserve a spot.
 */
using Codice.CM.Server;

using SecurityManager.Users;

namespace SecurityManager.License
{
    internal class FloatingLicenseInactiveSeidChecker : UserInfoLoader.InactiveSeidChecker
    {
        FloatingLicenseControl mControl;

        internal FloatingLicenseInactiveSeidChecker(FloatingLicenseControl control)
        {
            mControl = control;
        }

        void UserInfoLoader.InactiveSeidChecker.CheckInactive(Codice.CM.Common.SEID user)
        {
            mControl.ReserveSpot(user);
        }
    }
}
