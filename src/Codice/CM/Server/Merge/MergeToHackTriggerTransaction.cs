using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    public static class MergeToHackTriggerTransaction
    {
        /// <summary>
        /// The transaction guid travels in wkChanges as a dummy revision with an empty path,
        /// overwriting any wkChanges already present.
        /// </summary>
        public static void FillMergeSource(MergeSource mergeSource, Guid guid)
        {
            /*
             * In order to communicate the merge transaction guid, we are using a
             * change with a fake empty revision whose ID and ItemID are the guid.
             */
            RevisionInfo revInfo = new RevisionInfo();
            // The 128-bit guid is split across the two 64-bit fields Id and ItemId.
            GUIDStorer.GuidToLongs(guid, out revInfo.Id, out revInfo.ItemId);
            ChangedNode changedNode = new ChangedNode("", revInfo, TreeNodeStatus.Normal);
            mergeSource.wkChanges =
                new SerializedTreeChangedNode(RepId.Invalid, changedNode, false);
        }

        internal static Guid GetFromMergeSource(MergeSource mergeSource)
        {
            // Any missing link in the chain yields Guid.Empty instead of throwing.
            if (mergeSource == null ||
                mergeSource.wkChanges == null ||
                mergeSource.wkChanges.Data == null ||
                mergeSource.wkChanges.Data.RevInfo == null)
                return Guid.Empty;

            RevisionInfo revInfo = mergeSource.wkChanges.Data.RevInfo;
            return GUIDStorer.GuidFromLongs(revInfo.Id, revInfo.ItemId);
        }
    }
}
