/*
 * Answers, for a destination changeset id, which changesets were merged into it. It scans the
 * replicated merge links and maps changeset GUIDs to destination ids through the changeset
 * translator. A link counts only when its destination GUID is already cached in the translator and
 * translates to the requested id. An empty link list gives null rather than an empty list.
 */
using System;
using System.Collections.Generic;


namespace Codice.CM.Server.Replication.Cloud
{
    internal class MergeSourceCsetsFinder :
        CloudTreesPusher.IMergeSourceCsetsFinder
    {
        internal MergeSourceCsetsFinder(
            IList<ReplicatedMergeLink> mergeLinks,
            ChangesetTranslator csetTranslator)
        {
            mMergeLinks = mergeLinks;
            mCsetTranslator = csetTranslator;
        }

        public IList<long> GetMergeSourcesToCsetId(long csetId)
        {
            if (mMergeLinks.Count == 0)
                return null;

            IList<long> result = new List<long>();

            foreach (ReplicatedMergeLink merge in mMergeLinks)
            {
                if (!IsMergeToCsetId(merge, csetId))
                    continue;

                // A changeset merged into the target more than once appears once per link.
                result.Add(GetChangesetId(merge.SrcCsetGUID));
            }

            return result;
        }

        bool IsMergeToCsetId(ReplicatedMergeLink merge, long csetId)
        {
            if (!mCsetTranslator.IsDestinationChangesetIdCached(merge.DstCsetGUID))
                return false;

            return csetId == mCsetTranslator.GetDestinationChangesetIdFromGuid(merge.DstCsetGUID);
        }

        long GetChangesetId(Guid csGUID)
        {
            return mCsetTranslator.GetDestinationChangesetIdFromGuid(csGUID);
        }

        IList<ReplicatedMergeLink> mMergeLinks;
        ChangesetTranslator mCsetTranslator;
    }
}
