/*
 * Computes the differences between two changesets of a repository, optionally overlaid with local
 * changes on either side. Diff loads both changeset trees and prunes them by permissions when
 * secured trees are requested. It then applies any changed trees, runs DiffTree and collects the
 * results, either all of them or in applying order. With extended merge info it also gathers
 * revision merges through DiffMerges and drops those from branches the caller cannot view and
 * read. The trees are requested and kept in source, destination order.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using SecurityManager;
using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.Diff
{
    public static class DiffOperation
    {
        public static DiffResult Diff(
            RepId repId,
            long srcCsetId,
            ChangesetInfo dstCset,
            TreeChangedNode srcChangedTree,
            TreeChangedNode dstChangedTree,
            string cmpath,
            DiffModifiers flags)
        {
            ServerPartialUsage.AddDiffOperation(repId);

            CmAssert.AssertFalse(repId.Equals(RepId.Invalid));
            CmAssert.CheckForInvalidIds(new long[] { srcCsetId });

            DiffResult diffResult = new DiffResult();

            // The same changeset with no local changes on either side cannot differ, so an empty
            // result is returned without loading any tree.
            if (srcCsetId == dstCset.ChangesetId && srcChangedTree == null && dstChangedTree == null)
            {
                diffResult.Diffs = new DifferenceArray();
                return diffResult;
            }

            ChangesetInfo srcCset = GetChangesetInfo(repId, srcCsetId);
            // Throws before any tree is loaded if the source changeset is missing or either
            // changeset is incomplete.
            CheckAreValidChangesets(srcCsetId, srcCset, dstCset);

            bool bPruneTrees = IsFlagSet(flags, DiffModifiers.UseSecuredTrees);

            var trees = GetDifferencesTrees(
                repId,
                srcCset,
                dstCset,
                cmpath,
                bPruneTrees);

            // Local changes are applied after pruning, with the same pruning flag, so they are
            // laid over the already filtered tree.
            if (srcChangedTree != null)
                trees[0] = ApplyLocalChangesToTree.ApplyChanges(
                    trees[0],
                    srcChangedTree,
                    bPruneTrees);

            if (dstChangedTree != null)
                trees[1] = ApplyLocalChangesToTree.ApplyChanges(
                    trees[1],
                    dstChangedTree,
                    bPruneTrees);

            var diffTree = new DiffTree();

            if (IsFlagSet(flags, DiffModifiers.IncludeChangedDirectories))
                diffTree.DiffIncludingChangedDirectories(trees[0], trees[1]);
            else
                diffTree.Diff(trees[0], trees[1]);

            // For applying, the source tree is passed along; otherwise every diff is returned as
            // found.
            if (IsFlagSet(flags, DiffModifiers.ReturnForApplying))
                diffResult.Diffs = diffTree.GetDiffsForApplying(trees[0]);
            else
                diffResult.Diffs = diffTree.GetAll();

            if (IsFlagSet(flags, DiffModifiers.ExtendedMergeInfo))
            {
                var diffMerges = new DiffMerges(repId, srcCset, dstCset);
                RevisionMerge[] mergeChanges = diffMerges.GetMerges();

                mergeChanges = FilterRevisionMerges(repId, mergeChanges);

                diffResult.MergeChanges =
                    new SerializedRevisionMerges(mergeChanges);

                diffResult.MergeChanges.InitializeForAgregation();
            }

            diffResult.Diffs.InitializeForAgregation();
            return diffResult;
        }

        internal static bool IsFlagSet(DiffModifiers flags, DiffModifiers option)
        {
            // Every bit of option must be present in flags; for example, flags with
            // ReturnForApplying and ExtendedMergeInfo set give true for ExtendedMergeInfo, and
            // false for UseSecuredTrees when that bit is clear.
            return ((flags & option) == option);
        }

        static TreeNode[] GetDifferencesTrees(
            RepId repId,
            ChangesetInfo srcCset,
            ChangesetInfo dstCset,
            string cmpath,
            bool bPruneTrees)
        {
            TreeNode[] trees = DataQueryFactory.Get().GetChangesetTrees(
                repId, new long[] { srcCset.ChangesetId, dstCset.ChangesetId }, cmpath);

            if (!bPruneTrees)
                return trees;

            // Each tree is pruned against its own changeset's branch and owner.
            trees[0] = SecurityFactory.GetCheckPermission().PruneTree(
                repId, srcCset.BranchId, cmpath, trees[0], srcCset.Owner);

            trees[1] = SecurityFactory.GetCheckPermission().PruneTree(
                repId, dstCset.BranchId, cmpath, trees[1], dstCset.Owner);

            return trees;
        }

        static RevisionMerge[] FilterRevisionMerges(
            RepId repId,
            RevisionMerge[] mergeChanges)
        {
            Permissions viewAndRead = Permissions.view | Permissions.read;
            HashSet<long> accessibleBranches = new HashSet<long>();
            HashSet<long> inaccessibleBranches = new HashSet<long>();

            var result = new List<RevisionMerge>(mergeChanges);

            // Walking from the end lets RemoveAt drop entries without shifting the unvisited ones,
            // so result[i] still lines up with mergeChanges[i].
            for (int i = result.Count - 1; i >= 0; --i)
            {
                // The merge source is cast to ChangesetInfo, and its branch decides whether the
                // merge stays visible.
                long branchId = ((ChangesetInfo)mergeChanges[i].Link.SourceObject).BranchId;

                // Both sets cache the verdict for each branch, so each branch goes to the security
                // check at most once.
                if (accessibleBranches.Contains(branchId))
                    continue;

                if (inaccessibleBranches.Contains(branchId))
                {
                    result.RemoveAt(i);
                    continue;
                }

                bool allowed = SecurityFactory.GetCheckPermission().
                    CheckRepObjectPermission(
                        repId,
                        branchId,
                        viewAndRead);

                if (allowed)
                {
                    accessibleBranches.Add(branchId);
                    continue;
                }

                result.RemoveAt(i);
                inaccessibleBranches.Add(branchId);
            }

            return result.ToArray();
        }

        static ChangesetInfo GetChangesetInfo(
            RepId repId,
            long csetId)
        {
            return DataQueryFactory.Get().FindChangesetByNumber(repId, csetId);
        }

        static void CheckAreValidChangesets(
            long srcCsetId,
            ChangesetInfo srcCset,
            ChangesetInfo dstCset)
        {
            if (srcCset == null) 
                throw new CmException("CHANGESET_DOESNTEXIST", 
                    srcCsetId);

            // Source completeness is checked before destination completeness, and both messages
            // carry both ids.
            if (!srcCset.bIsComplete)
                throw new CmException("CANNOT_DIFF_SOURCE_CSET_NOT_COMPLETE",
                    srcCsetId, dstCset.ChangesetId);

            if (!dstCset.bIsComplete)
                throw new CmException("CANNOT_DIFF_DST_CSET_NOT_COMPLETE",
                    srcCsetId, dstCset.ChangesetId);
        }
    }
}
