/*
 * Static entry point for the current organization's server id, delegating to a replaceable
 * provider. If none was set, a LocalServerId is created lazily on first use.
 */
using System;

namespace Codice.CM.Server.Locator
{
    public static class ServerId
    {
        public interface IProvider
        {
            Guid GetServerId(string organization);
        }

        /// <summary>
        /// Setting null makes the next lookup create a fresh LocalServerId with new ids. Replacing
        /// a provider after ids were handed out changes what later calls return.
        /// </summary>
        public static void SetProvider(IProvider provider)
        {
            lock (mSyncLock)
            {
                mProvider = provider;
            }
        }

        public static Guid GetServerId()
        {
            var organization = OrganizationContext.GetCurrentOrganization();

            // The provider is called outside the lock, so it must handle concurrent calls itself;
            // both shown providers lock internally.
            return GetProvider().GetServerId(organization);
        }

        static IProvider GetProvider()
        {
            lock (mSyncLock)
            {
                if (mProvider == null)
                    mProvider = new LocalServerId();

                return mProvider;
            }
        }

        static object mSyncLock = new object();
        static IProvider mProvider;
    }
}
