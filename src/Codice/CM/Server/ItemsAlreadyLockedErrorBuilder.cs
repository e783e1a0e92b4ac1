/*
 * Turns a list of colliding locks into one ITEMS_ALREADY_LOCKED CmException. Its single argument
 * is a multi-line text with one line per lock, giving the lock's path, workspace and owner. Owner
 * names come from each lock's SEID data through the supplied INameFromSeid. A per-call dictionary
 * makes sure each distinct SEID is resolved once. A SEID that fails to resolve is logged and shown
 * raw.
 */
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class ItemsAlreadyLockedErrorBuilder
    {
        public static CmException Build(
            IList<LockInfo> collidingLocks, INameFromSeid nameFromSeid)
        {
            StringBuilder sb = new StringBuilder();

            // The leading blank line puts the first lock on its own line after the error text;
            // each entry then reads like "/src/a.c (wk:wk1 owner:<name>)".
            sb.AppendLine();
            Dictionary<string, string> resolvedSeids = new Dictionary<string, string>();
            foreach (LockInfo lockInfo in collidingLocks)
            {
                string msg = string.Format("{0} (wk:{1} owner:{2})",
                    lockInfo.ItemLock.CmPath, lockInfo.WkName,
                    GetNameFromSeid(lockInfo.SEIDData, resolvedSeids, nameFromSeid));

                sb.AppendLine(msg);
            }

            return new CmException("ITEMS_ALREADY_LOCKED", new object[] { sb.ToString() });
        }

        static string GetNameFromSeid(string seidData,
            Dictionary<string, string> resolvedSeids, INameFromSeid nameFromSeid)
        {
            string name;
            // When two locks share an owner, the second lookup hits the dictionary, so only one
            // resolution call is made for that SEID.
            if (!resolvedSeids.TryGetValue(seidData, out name))
            {
                name = ResolveSeid(seidData, nameFromSeid);
                resolvedSeids[seidData] = name;
            }

            return name;
        }

        static string ResolveSeid(string seidData, INameFromSeid nameFromSeid)
        {
            SEID seid = new SEID(seidData, false);
            try
            {
                return nameFromSeid.GetNameFromSeid(new SEID(seidData, false));
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat(
                    "Seid '{0}' cannot be resolved. Error: {1}", seidData, ex.Message);
                mLog.DebugFormat(ex.StackTrace);
            }
            // Falling back to the raw SEID string lets the error message still be built when
            // resolution throws.
            return seidData;
        }

        static readonly ILog mLog = LogManager.GetLogger("Lock");
    }
}
