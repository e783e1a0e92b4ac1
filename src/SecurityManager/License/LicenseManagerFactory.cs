/*
 * Creates the single process-wide license manager on first use, with double-checked locking. A
 * cloud configuration gets the fixed AzureLicenseManager and any other gets the full
 * LicenseManager. The choice is made once and kept for the life of the process.
 */
using Codice.CM.Server;

namespace SecurityManager.License
{
    public class LicenseManagerFactory
    {
        public static ILicenseManager Get()
        {
            if (mInstance == null)
            {
                lock (mSyncLock)
                {
                    if (mInstance == null)
                        mInstance = ServerConf.Get().IsCloud1() ?
                            (ILicenseManager)new AzureLicenseManager() :
                            (ILicenseManager)new LicenseManager();
                }
            }
            return mInstance;
        }

        static ILicenseManager mInstance = null;
        static object mSyncLock = new object();
    }
}
