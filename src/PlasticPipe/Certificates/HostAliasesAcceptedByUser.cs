/*
 * Records which certificate hostnames the user accepted for which server hostnames, using a lazily
 * created singleton. Its dictionary maps a host to a list of aliases, and both keys and aliases
 * compare case-insensitively. Both public entry points take mSyncLock before calling Get, so
 * creation and every change happen under the lock. On first use Get seeds two pairs, one mapping
 * the local machine name to "localhost".
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public class HostAliasesAcceptedByUser
    {
        static HostAliasesAcceptedByUser mInstance;

        /// <summary>
        /// CertificateUi passes the certificate's hostname as host and the server's hostname as
        /// alias.
        /// </summary>
        internal static bool IsAlreadyAccepted(string host, string alias)
        {
            lock(mSyncLock)
            {
                return Get().IsAccepted(host, alias);
            }
        }

        public static void Add(string host, string alias)
        {
            lock(mSyncLock)
            {
                Get().AddAlias(host, alias);
            }
        }

        /// <summary>
        /// Both callers hold mSyncLock, which keeps the null check and creation from running twice.
        /// </summary>
        static HostAliasesAcceptedByUser Get()
        {
            if (mInstance == null)
            {
                mInstance = new HostAliasesAcceptedByUser();
                mInstance.AddAlias("primary-host.example", "alias-host.example");
                mInstance.AddAlias(Environment.MachineName, "localhost");
            }

            return mInstance;
        }

        bool IsAccepted(string host, string alias)
        {
            IList<string> aliases;

            if (!mAcceptedHostAliases.TryGetValue(host, out aliases))
                return false;

            return ContainsAlias(alias, aliases);
        }

        /// <summary>
        /// Creates the host's list on its first alias, and skips an alias already present in any
        /// letter case.
        /// </summary>
        void AddAlias(string host, string alias)
        {
            IList<string> aliases;
            if (!mAcceptedHostAliases.TryGetValue(host, out aliases))
            {
                aliases = new List<string>();
                mAcceptedHostAliases.Add(host, aliases);
            }

            if (ContainsAlias(alias, aliases))
                return;

            aliases.Add(alias);
        }

        static bool ContainsAlias(string alias, IList<string> hostAliases)
        {
            foreach (string cur in hostAliases)
            {
                if (cur.Equals(alias, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        Dictionary<string, IList<string>> mAcceptedHostAliases = new
            Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);
        static object mSyncLock = new object();
    }
}
