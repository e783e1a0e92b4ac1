/*
 * Indexes changesets by id and merge links by destination changeset so the walkers can follow
 * parent and merge-source links. Build returns an empty instance when there are no changesets,
 * ignoring merges. Ignored changesets registered during a walk later filter the merge links
 * returned for a result set.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Walker
{
    internal class ChangesetConnections
    {
        /// <summary>
        /// With null or empty csets nothing is indexed, so every lookup returns null or false.
        /// </summary>
        internal static ChangesetConnections Build(
            IList csets,
            IList merges)
        {
            ChangesetConnections result = new ChangesetConnections();
            if ((csets == null) || (csets.Count == 0))
                return result;

            result.Initialize(csets, merges);
            return result;
        }

        internal MergeChangeset GetChangeset(long csetId)
        {
            MergeChangeset result;
            if (mChangesets.TryGetValue(csetId, out result))
                return result;

            return null;
        }

        /// <summary>
        /// Returns null rather than an empty list when no merge ends at the id; callers check
        /// IsMergeDestination first.
        /// </summary>
        internal List<MergeLink> GetMergesByDstCsetId(long csetId)
        {
            List<MergeLink> result;
            if (mMergesByDst.TryGetValue(csetId, out result))
                return result;

            return null;
        }

        internal bool IsMergeDestination(long csetId)
        {
            return mMergesByDst.ContainsKey(csetId);
        }

        internal void RemoveChangeset(long csetId)
        {
            mMergesByDst.Remove(csetId);
            mChangesets.Remove(csetId);
        }

        /// <summary>
        /// Marks the start changeset and all its children so merges coming from them are dropped by
        /// GetMergeLinksForChangesets.
        /// </summary>
        internal void RegisterIgnoredChangesets(long startCset, List<long> children)
        {
            mIgnoredChangesets[startCset] = null;

            foreach (long child in children)
            {
                mIgnoredChangesets[child] = null;
            }
        }

        /// <summary>
        /// Keeps merges whose destination is in csets and whose source is not ignored; e.g. merges
        /// 5→9 and 7→9, csets {9}, ignored {7} yield only 5→9. A duplicate id in csets throws
        /// ArgumentException.
        /// </summary>
        internal List<MergeLink> GetMergeLinksForChangesets(IList<long> csets)
        {
            Dictionary<long, object> csetsLookUp = new Dictionary<long, object>();

            foreach (long csetId in csets)
                csetsLookUp.Add(csetId, null);

            List<MergeLink> result = new List<MergeLink>();
            foreach (List<MergeLink> mergesBySrc in mMergesByDst.Values)
            {
                foreach (MergeLink merge in mergesBySrc)
                {
                    if (!csetsLookUp.ContainsKey(merge.DstCsetId))
                        continue;

                    if (mIgnoredChangesets.ContainsKey(merge.SrcCsetId))
                        continue;

                    result.Add(merge);
                }
            }

            return result;
        }

        void Initialize(IList csets, IList merges)
        {
            foreach (MergeChangeset cset in csets)
            {
                // Dictionary.Add throws if two changesets share a CsetId.
                mChangesets.Add(cset.CsetId, cset);
            }

            if ((merges == null) || (merges.Count == 0))
                return;

            foreach (MergeLink merge in merges)
            {
                // Merges whose source id is 0 are not indexed.
                if (merge.SrcCsetId == 0)
                    continue;

                List<MergeLink> linksBySrc;
                if (!mMergesByDst.TryGetValue(merge.DstCsetId, out linksBySrc))
                {
                    linksBySrc = new List<MergeLink>();
                    mMergesByDst.Add(merge.DstCsetId, linksBySrc);
                }
                linksBySrc.Add(merge);
            }
        }

        Dictionary<long, List<MergeLink>> mMergesByDst =
            new Dictionary<long, List<MergeLink>>();
        Dictionary<long, MergeChangeset> mChangesets =
            new Dictionary<long, MergeChangeset>();
        Dictionary<long, object> mIgnoredChangesets =
            new Dictionary<long, object>();
    }
}
