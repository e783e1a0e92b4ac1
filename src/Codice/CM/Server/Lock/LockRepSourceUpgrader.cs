/*
 * Converts a lock source into its extended form. It copies the branch, lock server and workspace,
 * and converts each lock item in order.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Lock
{
    internal static class LockRepSourceUpgrader
    {
        internal static ExtendedLockRepSource UpgradeLockRepSourceToExtendedLockRepSource(
            LockRepSource source)
        {
            ExtendedLockRepSource result = new ExtendedLockRepSource();
            result.BranchId = source.BranchId;
            result.LockServer = source.LockServer;
            result.WorkspaceName = source.WorkspaceName;

            // With no items, the result's LockItems keeps whatever default the extended type gives
            // it.
            if (source.LockItems == null)
                return result;

            // Same length and order as the source items.
            result.LockItems = new ExtendedLockRepItem[source.LockItems.Length];

            for (int i = 0; i < source.LockItems.Length; i++)
            {
                result.LockItems[i] = UpgradeLockRepItemToExtendedLockRepItem(
                    source.LockItems[i]);
            }

            return result;
        }

        static ExtendedLockRepItem UpgradeLockRepItemToExtendedLockRepItem(
            LockRepItem item)
        {
            // The extended item takes one more value than the source has, and it is filled with
            // -1.
            return new ExtendedLockRepItem(
                item.ItemId,
                item.RevId,
                -1,
                item.CmPath);
        }
    }
}
