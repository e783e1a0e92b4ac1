/*
 * Static helpers for changeset and shelve ids, changeset creation, branch heads and changeset
 * locks. Each helper delegates to the data query, data store, object creator or transaction locker
 * singletons.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    public class ChangesetManager
    {
        internal static long GetNextChangesetId(RepId repId)
        {
            return DataQueryFactory.Get().GetNextChangesetId(repId);
        }

        internal static long GetNextShelveId(RepId repId)
        {
            return DataQueryFactory.Get().GetNextShelveId(repId);
        }

        internal static void CreateZeroChangeset(
            RepId repId, long brId, long rootRevId, string comment, System.DateTime timestamp)
        {
            // The zero changeset has no parent (-1) and the fixed id 0, so CreateChangeset also
            // calls NotifyNewChangeset with id 0.
            CreateChangeset(repId, brId, -1, rootRevId, comment, 0,
                            timestamp, true);
        }

        internal static long CreateChangeset(
            RepId repId, long brId, long parentCset, long rootRevId, string comment,
            long proposedCset, System.DateTime timestamp, bool bHardcodedCsetUsed)
        {
            long csetId = SecurityManager.SecurityFactory.GetObjectCreator().CreateChangeset(
                repId, proposedCset, comment, brId, timestamp, parentCset, true, rootRevId,
                CmCallContext.Current.GetAuthor());

            // When the caller fixed the id, NotifyChangesetId receives proposedCset rather than
            // the csetId returned by the object creator.
            if (bHardcodedCsetUsed)
                NotifyNewChangeset(repId, proposedCset);

            return csetId;
        }

        internal static void NotifyNewChangeset(RepId repId, long changesetId)
        {
            DataQueryFactory.Get().NotifyChangesetId(repId, changesetId);
        }

        internal static void UpdateLastChangesetForBranch(
            RepId repId, long brId, long changeset)
        {
            // A false result from UpdateBranchHead becomes a plain Exception; a true result
            // returns silently.
            if (DataStoreFactory.Get().UpdateBranchHead(repId, brId, changeset))
                return;

            throw new Exception("The branch can't be null");
        }

        internal static void LockChangeset(RepId repId, long csetId, bool bExclusive)
        {
            TransactionManager.Get().Locker.LockChangeset(repId, csetId, bExclusive);
        }
    }
}
