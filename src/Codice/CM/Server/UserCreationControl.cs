/*
 * Decides whether a security identity may be created or switched between active and inactive, and
 * lists active and inactive users. Static state picks the license mode: with no
 * FloatingLicenseControl set, the Fixed rules apply against a maximum user count kept through an
 * ISeidActivator. Once a control is set, the Floating rules reserve seats through it instead.
 * Groups, the everybody identity and the owner identity are always created inactive in either
 * mode. The mode lasts until the next Init call.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class UserCreationControl
    {
        public enum SeidStatus { Active, Inactive }
        public enum Active { Force, DontForce }

        public static void InitForFixedLicense()
        {
            mControl = null;
        }

        /// <summary>
        /// From here on, every public check goes to Floating until InitForFixedLicense clears the
        /// control.
        /// </summary>
        public static void InitForFloatingLicense(FloatingLicenseControl control)
        {
            mControl = control;
        }

        public static void CanCreateSeid(
            ISeidActivator seidActivator,
            int maxUsers,
            SEID seid,
            SeidStatus requested,
            Active active,
            out SeidStatus actual)
        {
            // Returns before any license check, so these identities never count against the limit
            // or reserve a seat.
            if (CreateInactive(seid))
            {
                actual = SeidStatus.Inactive;
                return;
            }

            if (mControl == null)
                Fixed.CanCreateSeid(seidActivator, maxUsers, seid, requested, active, out actual);
            else
                Floating.CanCreateSeid(mControl, seid, requested, active, out actual);
        }

        public static void CheckCanActivateSeid(ISeidActivator seidActivator, int maxUsers, SEID user)
        {
            if (mControl == null)
                Fixed.CheckCanActivateSeid(seidActivator, maxUsers, user);
            else
                Floating.CheckCanActivateSeid(user);
        }

        public static void CheckCanDeactivateSeid(ISeidActivator seidActivator, SEID user)
        {
            if (mControl == null)
                Fixed.CheckCanDeactivateSeid(seidActivator, user);
            else
                Floating.CheckCanDeactivateSeid(user);
        }

        public static SEID[] GetActiveUsers(ISeidActivator seidActivator)
        {
            if (mControl == null)
                return Fixed.GetActiveUsers(seidActivator);

            return Floating.GetActiveUsers(mControl);
        }

        public static SEID[] GetInactiveUsers(ISeidActivator seidActivator)
        {
            if (mControl == null)
                return Fixed.GetInactiveUsers(seidActivator);

            return Floating.GetInactiveUsers();
        }

        static bool CreateInactive(SEID seid)
        {
            if (seid.IsGroup)
                return true;

            if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                return true;

            if (seid.Equals(SEIDConsts.OWNER_SEID))
                return true;

            return false;
        }

        /// <summary>
        /// Null is the fixed-license mode, and it is also the default before any Init call.
        /// </summary>
        static FloatingLicenseControl mControl = null;
        static ILog mLog = LogManager.GetLogger("Security");

        internal static class Fixed
        {
            public static void CanCreateSeid(
                ISeidActivator seidActivator,
                int maxUsers,
                SEID seid,
                SeidStatus requested,
                Active active,
                out SeidStatus actual)
            {
                // Starts from the requested status and only ever lowers it to Inactive, so an
                // inactive request always succeeds.
                actual = requested;

                if (requested == SeidStatus.Inactive)
                    return;

                Result result = CanCreateActiveSEID(seidActivator, seid, maxUsers);
                if (result == Result.CanCreate)
                    return;

                // When the limit is reached, DontForce quietly creates the user inactive instead
                // of failing.
                if (active == Active.DontForce)
                {
                    actual = SeidStatus.Inactive;
                    return;
                }

                // With Force, the call throws USERS_EXCEEDED unless it runs in an import context.
                // In that case the user is logged and created inactive.
                if (!CmCallContext.Current.IsImportCtx())
                    throw new CmException("USERS_EXCEEDED");

                mLog.InfoFormat("Creating user {0} inactive because server is under ctxImport context",
                    seid.Data);
                actual = SeidStatus.Inactive;
            }

            public static void CheckCanActivateSeid(
                ISeidActivator seidActivator,
                int maxUsers,
                SEID user)
            {
                // A user that is active and not also marked inactive cannot be activated again.
                if (IsUserAlreadyActive(seidActivator, user))
                    throw new CmException("USER_ALREADY_ACTIVATED", user.Data);

                CheckUsersExceeded(seidActivator, user, maxUsers);
            }

            public static void CheckCanDeactivateSeid(
                ISeidActivator seidActivator,
                SEID user)
            {
                // Deactivation fails only when the user is marked inactive and not active. Every
                // other combination is allowed.
                if (!IsInactiveUser(seidActivator, user))
                    return;

                if (IsActiveUser(seidActivator, user))
                    return;

                throw new CmException("USER_ALREADY_DEACTIVATED", user.Data);
            }

            public static SEID[] GetActiveUsers(ISeidActivator seidActivator)
            {
                return seidActivator.GetAllActiveUsers();
            }

            public static SEID[] GetInactiveUsers(ISeidActivator seidActivator)
            {
                return seidActivator.GetAllInactiveUsers();
            }

            static void CheckUsersExceeded(
                ISeidActivator seidActivator, SEID user, int maxUsers)
            {
                // Example: with maxUsers 5 and 5 active users, an inactive user is refused, while
                // a user already active passes.
                int numActiveUsers = GetNumActiveUsers(seidActivator);

                if (numActiveUsers < maxUsers)
                    return;

                if (IsActiveUser(seidActivator, user))
                    return;

                throw new CmException("USERS_EXCEEDED");
            }

            static bool IsUserAlreadyActive(
                ISeidActivator seidActivator, SEID user)
            {
                return IsActiveUser(seidActivator, user) &&
                    !IsInactiveUser(seidActivator, user);
            }

            static Result CanCreateActiveSEID(
                ISeidActivator seidActivator,
                SEID seid,
                int maxUsers)
            {
                if (seid.IsGroup)
                    return Result.CanCreate;

                if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                    return Result.CanCreate;

                // On a local-only server, the calling user may always create its own identity as
                // active.
                if (PlasticPipe.Server.CallLog.IsLocalOnlyServer() &&
                    CmCallContext.Current.GetUser().Equals(seid))
                    return Result.CanCreate;

                if (IsActiveUser(seidActivator, seid))
                    return Result.CanCreate;

                // A user already known as inactive is not reactivated by creation. The caller then
                // falls back to DontForce or Force handling.
                if (IsInactiveUser(seidActivator, seid))
                    return Result.CannotCreate;

                int numActiveUsers = GetNumActiveUsers(seidActivator);

                // Example: with maxUsers 10 and 10 active users, a new identity cannot be active.
                // With 9, it can.
                if (numActiveUsers >= maxUsers)
                {
                    mLog.ErrorFormat(
                        "User creation check. A new ACTIVE user can't be created, limit would be exceeded. " +
                        "Current {0}. Maximum {1}. User to be created {2}.",
                        numActiveUsers, maxUsers, seid.Data);

                    return Result.CannotCreate;
                }

                return Result.CanCreate;
            }

            static bool IsActiveUser(ISeidActivator seidActivator, SEID seid)
            {
                return seidActivator.IsActiveUser(seid);
            }

            static bool IsInactiveUser(ISeidActivator seidActivator, SEID seid)
            {
                return seidActivator.IsInactiveUser(seid);
            }

            static int GetNumActiveUsers(ISeidActivator seidActivator)
            {
                return seidActivator.GetNumActiveUsers();
            }

            enum Result { CanCreate, CannotCreate }
        }

        internal static class Floating
        {
            public static void CanCreateSeid(FloatingLicenseControl control, SEID seid, SeidStatus requested, Active active, out SeidStatus actual)
            {
                // Actual stays Inactive on every path in this method. Only with an active request
                // and Force is a seat reserved through the control.
                actual = SeidStatus.Inactive;

                if (requested == SeidStatus.Inactive)
                    return;

                if (active == Active.DontForce)
                    return;

                control.ReserveSpot(seid);
            }

            /// <summary>
            /// In floating mode, activation and deactivation always throw, whatever the user's
            /// state.
            /// </summary>
            public static void CheckCanActivateSeid(SEID user)
            {
                throw new CmException("USER_ALREADY_ACTIVATED", user.Data);
            }

            public static void CheckCanDeactivateSeid(SEID user)
            {
                throw new CmException("USER_ALREADY_DEACTIVATED", user.Data);
            }

            public static SEID[] GetActiveUsers(FloatingLicenseControl control)
            {
                // Every reserved seat is reported as an active user.
                return control.GetReservedSeids().ToArray();
            }

            public static SEID[] GetInactiveUsers()
            {
                // Reservations don't have an inactive state. Once reserved, a seat is always
                // active.
                return new SEID[0];
            }
        }
    }
}
