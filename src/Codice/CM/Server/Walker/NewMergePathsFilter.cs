/*
 * Drops merge links that land on already-mapped changesets but come from sources that were not
 * mapped. It also drops the source changesets reached through parent and merge links until mapped
 * ones are met, and reports the ids it discarded. The given connections graph is edited in place:
 * links are removed from the lists it returns, and changesets are removed from it.
 * WalkedChangesets tracks changesets gathered during a walk, their children, and branches whose
 * changesets are forced to stay, so an unlinked changeset's descendants can be removed while
 * forced ones are kept.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.PartialTrees;
using Codice.LogWrapper;

namespace Codice.CM.Server.Walker
{
    static class NewMergePathsFilter
    {
        /// <summary>
        /// Every mapped id is cached before any link is examined, so a link is kept whenever its
        /// source appears anywhere in the list.
        /// </summary>
        internal static List<long> Filter(
            IList<long> alreadyMappedCsets,
            ChangesetConnections connections)
        {
            WalkedCache walkedCache = new WalkedCache();
            
            foreach (long alreadyMappedCset in alreadyMappedCsets)
            {
                // Duplicate ids in alreadyMappedCsets make Dictionary.Add throw.
                walkedCache.Add(alreadyMappedCset);
            }

            List<long> invalidatedCsets = new List<long>();

            foreach (long alreadyMappedCset in alreadyMappedCsets)
            {
                if (!connections.IsMergeDestination(alreadyMappedCset))
                    continue;

                List<MergeLink> merges = connections.GetMergesByDstCsetId(alreadyMappedCset);

                // Iterates backwards so RemoveAt does not shift the links still to be visited.
                for (int i=merges.Count-1; i>=0; i--)
                {
                    MergeLink merge = merges[i];

                    if (walkedCache.IsAlreadyWalked(merge.SrcCsetId))
                        continue;

                    merges.RemoveAt(i);

                    List<long> invalidated = FilterMergePath(merge, walkedCache, connections);

                    invalidatedCsets.AddRange(invalidated);
                }
            }

            return invalidatedCsets;
        }

        /// <summary>
        /// Breadth-first over merges: the source's parent chain is discarded first, and each merge
        /// landing on a discarded changeset queues its own source chain. Example: source 9 whose
        /// parent 8 is mapped discards only 9. If 9 is also the destination of a merge from 20, the
        /// chain of 20 is discarded too.
        /// </summary>
        static List<long> FilterMergePath(
            MergeLink merge,
            WalkedCache walkedCache,
            ChangesetConnections changesets)
        {
            Queue<MergeLink> mergesToInvalidate = new Queue<MergeLink>();
            List<long> ignoredCsets = new List<long>();

            FilterParentPath(
                merge.SrcCsetId, mergesToInvalidate,
                walkedCache, changesets, ignoredCsets);

            while (mergesToInvalidate.Count > 0)
            {
                MergeLink mergeToInvalidate = mergesToInvalidate.Dequeue();

                FilterParentPath(
                    mergeToInvalidate.SrcCsetId, mergesToInvalidate,
                    walkedCache, changesets, ignoredCsets);
            }

            LogInvalidatedMerge(merge, ignoredCsets);
            return ignoredCsets;
        }

        static void FilterParentPath(
            long csetId,
            Queue<MergeLink> mergesToInvalidate,
            WalkedCache walkedCache,
            ChangesetConnections connections,
            List<long> ignoredCsets)
        {
            MergeChangeset cset = connections.GetChangeset(csetId);

            // The walk ends at a mapped changeset or when no changeset is found for the parent id.
            while (cset != null)
            {
                if (walkedCache.IsAlreadyWalked(cset.CsetId))
                    break;

                if (connections.IsMergeDestination(cset.CsetId))
                {
                    List<MergeLink> merges = connections.GetMergesByDstCsetId(cset.CsetId);
                    foreach (MergeLink merge in merges)
                        mergesToInvalidate.Enqueue(merge);
                }

                connections.RemoveChangeset(cset.CsetId);
                ignoredCsets.Add(cset.CsetId);

                cset = connections.GetChangeset(cset.ParentId);
            }
        }

        static void LogInvalidatedMerge(
            MergeLink merge,
            List<long> ignoredCsets)
        {
            long srcCsetId = merge.SrcCsetId;

            mLog.WarnFormat(
                "The merge link cs:{0} -> cs:{1} is ignored because the sha of the cs:{1} was calculated before the merge source was replicated to plastic. ",
                srcCsetId, merge.DstCsetId);

            // The list is empty only when the graph has no changeset for the merge source itself.
            if (ignoredCsets.Count == 0)
            {
                mLog.WarnFormat("The merge source cs:{0} will be discarded too.", srcCsetId);
                return;
            }

            mLog.WarnFormat("The merge source cs:{0} and all its parent changesets will be discarded too (until a changeset with calculated sha is reached): {1}",
                        srcCsetId, WalkedChangesets.GetChangesetListString(ignoredCsets));
        }

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }

    class WalkedCache
    {
        internal void Add(long csetId)
        {
            mValidChangesets.Add(csetId, null);
        }

        internal bool IsAlreadyWalked(long csetId)
        {
            return mValidChangesets.ContainsKey(csetId);
        }

        Dictionary<long, object> mValidChangesets = new Dictionary<long, object>();
    }

    class WalkedChangesets
    {
        internal Queue<MergeLink> PendinMergesToWalk = new Queue<MergeLink>();
        internal List<long> UnlinkedChangesets = new List<long>();

        internal List<long> Changesets = new List<long>();

        /// <summary>
        /// A null or empty list leaves no branch forced.
        /// </summary>
        internal WalkedChangesets(List<long> forcedBranches)
        {
            if (forcedBranches == null || forcedBranches.Count == 0)
                return;

            foreach (long forcedBranch in forcedBranches)
            {
                mForcedBranches.Add(forcedBranch, null);
            }
        }

        /// <summary>
        /// Forced status is decided from the branch when the changeset is added.
        /// </summary>
        internal void Add(MergeChangeset cset)
        {
            if (mForcedBranches.ContainsKey(cset.BranchId))
                mForcedChangesets.Add(cset.CsetId, null);

            Changesets.Add(cset.CsetId);
            RegisterChild(cset.ParentId, cset.CsetId);
        }

        internal void RegisterChild(
            long parentId, 
            long childId)
        {
            List<long> children;
            if (!mChildrenCache.TryGetValue(parentId, out children))
            {
                children = new List<long>();
                mChildrenCache.Add(parentId, children);
            }

            children.Add(childId);
        }

        internal void RegisterUnlinkedChangeset(MergeChangeset changeset)
        {
            UnlinkedChangesets.Add(changeset.CsetId);

            mLog.DebugFormat(
                "The parent of the cs:{0} (brid:{1}) wasn't found",
                changeset.CsetId,
                changeset.BranchId);
        }

        /// <summary>
        /// Breadth-first over the recorded children. Forced changesets stay and are not expanded.
        /// An id no longer in Changesets is skipped, which also stops revisits. The returned list
        /// holds the children reached, not unlinkedCset itself.
        /// </summary>
        internal List<long> RemoveUnlinkedPaths(long unlinkedCset)
        {
            List<long> result = new List<long>();

            Queue<long> csetsToRemove = new Queue<long>();
            csetsToRemove.Enqueue(unlinkedCset);

            while (csetsToRemove.Count > 0)
            {
                var cset = csetsToRemove.Dequeue();

                if (mForcedChangesets.ContainsKey(cset))
                {
                    mLog.InfoFormat("The changeset cs:{0} should have been ignored but its branch was set as forced to map all its changesets although they come from an unlinked path.",cset);
                    continue;
                }

                if (!Changesets.Remove(cset))
                    continue;

                List<long> children;
                if (!mChildrenCache.TryGetValue(cset, out children))
                    continue;

                foreach (long child in children)
                {
                    result.Add(child);
                    csetsToRemove.Enqueue(child);
                }
            }

            return result;
        }

        /// <summary>
        /// Joins the ids with ", " and trims the last separator; for example, 5 and 7 give "5, 7".
        /// </summary>
        internal static string GetChangesetListString(List<long> csets)
        {
            if (csets == null || csets.Count == 0)
                return string.Empty;

            System.Text.StringBuilder csetAsString = new System.Text.StringBuilder();
            foreach (long cset in csets)
                csetAsString.Append(cset.ToString() + ", ");

            csetAsString.Remove(csetAsString.Length - 2, 2);

            return csetAsString.ToString();
        }

        Dictionary<long, object> mForcedBranches = new Dictionary<long, object>();
        Dictionary<long, object> mForcedChangesets = new Dictionary<long, object>();
        /// <summary>
        /// Maps a parent changeset id to the ids registered as its children.
        /// </summary>
        Dictionary<long, List<long>> mChildrenCache = new Dictionary<long, List<long>>();

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }
}
