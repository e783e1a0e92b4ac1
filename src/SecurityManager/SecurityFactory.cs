/*
 * Keeps one set of security objects per organization, built on first use and shared by all
 * callers. Each set holds a User, an Owner, a permission checker, a PermissionChanger and an
 * Inheritance. The set for the current organization is looked up by name, ignoring case, under a
 * single lock. It is rebuilt when the SEID working mode in the server configuration no longer
 * matches the cached User's mode. SOT locators are registered globally and handed to every Owner
 * that is built. Test helpers can replace the set directly.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Data;

using SecurityManager.License;

namespace SecurityManager
{
    public class SecurityFactory
    {
        /// <summary>
        /// The first locator registered for a type wins; later registrations for the same type are
        /// ignored without error.
        /// </summary>
        public static void RegisterSotLocator(
            System.Type objecttype,
            ISOTLocator sotlocator)
        {
            lock (mSyncLock)
            {
                if (mSotLocators.ContainsKey(objecttype))
                    return;

                mSotLocators.Add(objecttype, sotlocator);
            }
        }

        /// <summary>
        /// Reads the dictionary without taking the lock. The Dictionary indexer throws
        /// KeyNotFoundException if no locator was registered for SOTRepObject.
        /// </summary>
        public static ISOTLocator GetSOTRepObjectLocator()
        {
            return mSotLocators[typeof(SOTRepObject)];
        }

        /// <summary>
        /// Creates one SecuredObjectCreator on first call and returns that same instance
        /// afterwards, shared by all organizations.
        /// </summary>
        public static ISecuredObjectCreator GetObjectCreator()
        {
            lock (mSyncLock)
            {
                if (mObjCreator == null)
                    mObjCreator = new SecuredObjectCreator();

                return mObjCreator;
            }
        }

        public static ICheckPermission GetCheckPermission()
        {
            return GetOrganizationInfo().CheckPermission;
        }

        internal static ICheckSOTPermission GetICheckSOTPermission()
        {
            return GetOrganizationInfo().CheckPermission;
        }

        public static ICheckSOTPermission GetICheckSOTPermissionForTesting()
        {
            return GetOrganizationInfo().CheckPermission;
        }

        public static User GetUser()
        {
            return GetOrganizationInfo().User;
        }

        public static INameFromSeid GetNameFromSeid()
        {
            return GetUser();
        }

        public static SEID GetSeidFromName(string name, bool bIsGroup)
        {
            return GetUser().GetSEIDFromName(name, bIsGroup);
        }

        public static bool CheckConnection()
        {
            return GetUser().CheckConnection();
        }

        public static SEIDWorkingMode GetWorkingMode()
        {
            return GetUser().GetWorkingMode();
        }

        public static bool IsAdministrator(SEID seid)
        {
            return GetUser().IsAdministrator(seid);
        }

        public static SEID GetRepositoryServerOwner()
        {
            return GetOwner().GetOwner(new SOTRepositoryServer());
        }

        public static void SetRepositoryServerOwner(SEID seid)
        {
            GetOwner().SetOwner(new SOTRepositoryServer(), seid);
        }

        /// <summary>
        /// The entry is removed while the lock is held, but User.Stop runs after the lock is
        /// released. An unknown organization returns without logging.
        /// </summary>
        public static void CleanOrganizationInfo(string organization)
        {
            OrganizationSecurityInfo info;
            lock (mSyncLock)
            {
                if (!mOrganizationsInfo.TryGetValue(organization, out info))
                    return;

                mOrganizationsInfo.Remove(organization);
            }

            info.User.Stop();

            mLog.InfoFormat("Organization '{0}' cleaned.", organization);
        }

        /// <summary>
        /// Returns null when the organization has no cached set. Unlike GetOrganizationInfo, it
        /// never builds one.
        /// </summary>
        public static ISEIDProvider GetAuthProvider(string organization)
        {
            OrganizationSecurityInfo info;
            lock (mSyncLock)
            {
                if (!mOrganizationsInfo.TryGetValue(organization, out info))
                    return null;

                return info.User.UserInfoLoader.SEIDProvider;
            }
        }

        internal static Owner GetOwner()
        {
            return GetOrganizationInfo().Owner;
        }

        internal static PermissionChanger GetPermissionChanger()
        {
            return GetOrganizationInfo().PermissionChanger;
        }

        internal static Inheritance GetInheritance()
        {
            return GetOrganizationInfo().Inheritance;
        }

        /// <summary>
        /// Stops every cached User and empties the cache under the lock. Any later lookup rebuilds
        /// the organization's set from scratch.
        /// </summary>
        internal static void Shutdown()
        {
            int start = System.Environment.TickCount;
            lock (mSyncLock)
            {
                foreach (OrganizationSecurityInfo info in mOrganizationsInfo.Values)
                {
                    info.User.Stop();
                }

                mOrganizationsInfo.Clear();
            }

            mLog.InfoFormat("SecurityFactory shutdown {0} ms",
                System.Environment.TickCount - start);
        }

        /// <summary>
        /// This affects only sets built afterwards. Sets already cached keep the inactive SEID
        /// checker they were created with.
        /// </summary>
        internal static void SetFloatingLicenseControl(FloatingLicenseControl c)
        {
            mFloatingLicenseControl = c;
        }

        /// <summary>
        /// Groups the objects of one organization. All of them except Inheritance are built around
        /// the same User instance.
        /// </summary>
        private class OrganizationSecurityInfo
        {
            internal ICheckSOTPermission CheckPermission;
            internal User User;
            internal Owner Owner;
            internal Inheritance Inheritance;
            internal PermissionChanger PermissionChanger;
        }

        /// <summary>
        /// Resolves the current organization and returns its set, building it when missing. For
        /// example, if a set was cached while the mode was manual and ServerConf now reports
        /// another mode, the old User is stopped, the entry is removed, and a new set is built and
        /// stored under the same name.
        /// </summary>
        private static OrganizationSecurityInfo GetOrganizationInfo()
        {
            string organization = OrganizationContext.GetCurrentOrganization();

            OrganizationSecurityInfo info;

            lock (mSyncLock)
            {
                // Restart manager if the user works on another mode
                if (mOrganizationsInfo.TryGetValue(organization, out info) &&
                  info.User.GetWorkingMode() != ServerConf.Get().GetSEIDWorkingMode())
                {
                    mLog.InfoFormat(
                        "Auth mode changed from [{0}] to [{1}]. Reloading",
                        info.User.GetWorkingMode(),
                        ServerConf.Get().GetSEIDWorkingMode());

                    info.User.Stop();
                    mOrganizationsInfo.Remove(organization);
                    info = null;
                }

                if (info == null)
                {
                    info = BuildOrganizationInfo(organization, ServerConf.Get());
                    mOrganizationsInfo[organization] = info;
                }
            }

            return info;
        }

        /// <summary>
        /// The User comes first because Owner, CheckPermissionFacade and PermissionChanger are all
        /// built from it. A floating license control, if set, supplies the inactive SEID checker.
        /// Otherwise fixed-license user creation is initialised and the checker uses the default
        /// SEID activator.
        /// </summary>
        private static OrganizationSecurityInfo BuildOrganizationInfo(
            string organization, ServerConf serverConf)
        {
            OrganizationSecurityInfo info = new OrganizationSecurityInfo();

            if (mFloatingLicenseControl != null)
            {
                info.User = new User(organization,
                    new FloatingLicenseInactiveSeidChecker(mFloatingLicenseControl), serverConf);
            }
            else
            {
                UserCreationControl.InitForFixedLicense();
                info.User = new User(organization,
                    new InactiveSeidChecker(SeidActivatorFactory.Get()),
                    serverConf);
            }

            info.Owner = new Owner(info.User, mSotLocators);
            info.CheckPermission = new CheckPermissionFacade(info.User, info.Owner);
            info.PermissionChanger = new PermissionChanger(info.User);
            info.Inheritance = new Inheritance();
            return info;
        }

        /// <summary>
        /// Clears everything, then installs a set for the current organization using a fresh test
        /// ServerConf in manual working mode. A null activator or checker falls back to the default
        /// activator or a CheckPermissionFacade.
        /// </summary>
        public static void SetUnitTestConfig(
            ISeidActivator seidActivator,
            ICheckSOTPermission checkPermission)
        {
            ServerConf serverConf = new ServerConf();
            serverConf.InitForTesting();

            serverConf.SetWorkingModeForTesting(SEIDWorkingMode.ManualWorkingMode);

            UnitTestCleanUp();

            string organization = OrganizationContext.GetCurrentOrganization();

            OrganizationSecurityInfo info = new OrganizationSecurityInfo();

            ISeidActivator activator = seidActivator == null ?
                SeidActivatorFactory.Get() : seidActivator;

            info.User = new User(organization,
                new InactiveSeidChecker(activator), serverConf);

            info.Owner = new Owner(info.User, mSotLocators);

            info.CheckPermission = checkPermission == null ?
                new CheckPermissionFacade(info.User, info.Owner)
                : checkPermission;

            info.PermissionChanger = new PermissionChanger(info.User);
            info.Inheritance = new Inheritance();
            mOrganizationsInfo[organization] = info;
        }

        /// <summary>
        /// Empties the ACL store's test state and every cached organization set, without taking the
        /// lock.
        /// </summary>
        public static void UnitTestCleanUp()
        {
            AclStore.Get().ClearForTesting();
            mOrganizationsInfo.Clear();
        }

        static Dictionary<System.Type, ISOTLocator> mSotLocators = new Dictionary<System.Type, ISOTLocator>();
        /// <summary>
        /// Keys ignore case, so "OrgA" and "orga" share one set of security objects.
        /// </summary>
        static Dictionary<string, OrganizationSecurityInfo> mOrganizationsInfo
            = new Dictionary<string, OrganizationSecurityInfo>(
                System.StringComparer.OrdinalIgnoreCase);

        static ISecuredObjectCreator mObjCreator;

        static FloatingLicenseControl mFloatingLicenseControl;

        /// <summary>
        /// Guards mSotLocators registration, creator creation and the organization cache.
        /// </summary>
        static object mSyncLock = new object();

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("Security");
    }
}
