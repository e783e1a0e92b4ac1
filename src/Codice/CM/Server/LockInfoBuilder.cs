/*
 * Wraps each requested lock item in a LockInfo, keeping input order. Each one gets the calling
 * user's Data value from the call context, which LocksStorage writes as the SEID column, and the
 * given workspace name.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    public static class LockInfoBuilder
    {
        public static List<LockInfo> BuildLockInfos(
            IList<LockItem> lockItems, string wkName)
        {
            string author = CmCallContext.Current.GetUser().Data;

            List<LockInfo> locksInfo = new List<LockInfo>();
            foreach (LockItem lockItem in lockItems)
            {
                locksInfo.Add(
                    new LockInfo(lockItem, author, wkName));
            }

            return locksInfo;
        }
    }
}
