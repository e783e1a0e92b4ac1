/*
 * Holds one organization checker installed through Initialize and forwards status checks to it.
 * Until a checker is installed, or if null is installed, checks do nothing. The reference is read
 * and replaced under a lock, and the check itself runs outside that lock.
 */
namespace Codice.CM.Server
{
    public static class OrganizationChecker
    {
        public static void Initialize(IOrganizationChecker checker)
        {
            lock (mSyncLock)
            {
                mChecker = checker;
            }
        }

        public static void CheckOrganizationStatus(string organization)
        {
            IOrganizationChecker checker = GetChecker();

            if (checker == null)
                return;

            checker.CheckOrganization(organization);
        }

        static IOrganizationChecker GetChecker()
        {
            lock (mSyncLock)
            {
                return mChecker;
            }
        }

        static object mSyncLock = new object();
        static IOrganizationChecker mChecker;
    }
}
