/*
 * Holds a process-wide ISeidCreatorLocker; if none was set, or null was set, the first
 * GetSeidCreatorLocker call installs a LocalSeidCreatorLocker and keeps it.
 */
namespace Codice.CM.Data.Security
{
    public static class SeidCreatorLockerProvider
    {
        public static void SetSeidCreatorLocker(ISeidCreatorLocker locker)
        {
            mSeidCreatorLocker = locker;
        }

        internal static ISeidCreatorLocker GetSeidCreatorLocker()
        {
            if (mSeidCreatorLocker == null)
                mSeidCreatorLocker = new LocalSeidCreatorLocker();

            return mSeidCreatorLocker;
        }

        static ISeidCreatorLocker mSeidCreatorLocker;
    }
}
