/*
 * Classifies items changed on the source side of a merge, pairing them with destination changes to
 * the same item, and records every outcome in a shared MergeTreeResult. FindFileConflicts clones
 * both modified lists and groups source diffs under destination diffs by item id through
 * MatchDifferences. Each pair then takes one of four paths: discarded as already merged,
 * protection change only, modified on source, or content conflict. Protection changes are folded
 * into the source diff by MergeFsProtectionChangesOnSrcDiff or ProcessItemFSConflict, using a
 * three-way bit merge against the source's base protection. Content conflicts land in
 * FileConflicts when the destination diff carries revision info, and otherwise in the writable or
 * read-only xlink conflict lists.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    internal class FileConflictsSearcher
    {
        /// <summary>
        /// Every outcome of FindFileConflicts is appended to the passed MergeTreeResult, which the
        /// caller owns and reads afterwards.
        /// </summary>
        internal FileConflictsSearcher(MergeTreeResult result, bool bMultipleDiffsPerItem)
        {
            mResult = result;
        }

        internal void FindFileConflicts(
            DiffTree srcDiffs,
            DiffTree dstDiffs)
        {
            // Clone the modifications to clean the array while searching for conflicts.
            // MatchDifferences will remove the matched source diffs from them.
            DifferenceArray srcDiffsLeft = srcDiffs.GetModified().Clone();
            DifferenceArray dstDiffsLeft = dstDiffs.GetModified().Clone();

            // Source diffs that have a destination diff for the same item are grouped under it.
            // All other source diffs come back as UnmatchedSrcDiffs.
            MatchedDiffResult matchedDiffsResult = MatchDifferences(
                srcDiffsLeft, dstDiffsLeft);
                
            foreach (MatchedDiff matchedDiff in matchedDiffsResult.MatchedDiffs)
            {
                DiffChanged dstDiff = matchedDiff.DstDiff;
                List<DiffChanged> srcMatchedDiffs = matchedDiff.SrcDiffs;

                // MatchedDiffs has one entry per destination diff, including items the source
                // never touched; those entries have no SrcDiffs and need no work here.
                if (srcMatchedDiffs == null || srcMatchedDiffs.Count == 0)
                    continue;

                foreach (DiffChanged srcDiff in srcMatchedDiffs)
                {
                    // Case 1: SameContentChecker finds no real content change on the source, so at
                    // most a protection change remains.
                    if (!SameContentChecker.IsContentChanged(srcDiff))
                    {
                        // The diff still carries a content-change flag although the checker found
                        // nothing to apply, so it is reported as a discarded change.
                        if (srcDiff.IsContentChanged)
                            AddDiscardedChange(srcDiff);

                        ProcessItemFSConflict(srcDiff, dstDiff);
                        continue;
                    }

                    // Case 2: only the source changed content. Any destination protection change
                    // is merged into the source diff before it is queued as modified on source.
                    if (!SameContentChecker.IsContentChanged(dstDiff))
                    {
                        MergeFsProtectionChangesOnSrcDiff(srcDiff, dstDiff);

                        ProcessModifiedOnSource(srcDiff);
                        continue;
                    }

                    // Case 3: both sides made the same content change. The source content is
                    // dropped with a warning and only protections are reconciled.
                    if (SameContentChecker.IsSameContent(srcDiff, dstDiff))
                    {
                        AddDiscardedChange(srcDiff);

                        ProcessItemFSConflict(srcDiff, dstDiff);
                        continue;
                    }

                    // Case 4: the content diverges. Protections are merged first and then copied
                    // to the destination diff, so both sides of the conflict carry the same
                    // resolved value.
                    MergeFsProtectionChangesOnSrcDiff(srcDiff, dstDiff);

                    dstDiff.SetItemFSProtection(
                        srcDiff.ItemFSProtection);

                    ProcessContentConflict(srcDiff, dstDiff);
                }
            }

            // Source diffs that have a similar change in dest are already merged. 
            // Remaining are the modified on source (dest has no change for them). 
            foreach (DiffChanged srcDiff in matchedDiffsResult.UnmatchedSrcDiffs)
            {
                // No destination change exists for this item. A real content change goes through
                // ProcessModifiedOnSource. Otherwise only a protection change is queued, and a
                // leftover content flag is reported as discarded.
                if (SameContentChecker.IsContentChanged(srcDiff))
                {
                    ProcessModifiedOnSource(srcDiff);
                    continue;
                }

                if (srcDiff.IsItemFSProtectionChanged)
                    mResult.FSProtectionsToApply.Add(srcDiff);

                if (srcDiff.IsContentChanged)
                    AddDiscardedChange(srcDiff);
            }
        }

        /// <summary>
        /// Acts only when the source changed protection. If the destination kept its protection,
        /// the source value is queued. If both sides made an equal change, it is discarded with a
        /// warning. If they differ, the three-way merge is stored in the source diff and queued.
        /// </summary>
        void ProcessItemFSConflict(
            Difference srcDiff,
            Difference dstDiff)
        {
            if (!srcDiff.IsItemFSProtectionChanged)
                return;

            // CleanContentChange is called on the source diff before any outcome below, so it
            // happens even when the protection change ends up discarded.
            srcDiff.CleanContentChange();

            if (!dstDiff.IsItemFSProtectionChanged)
            {
                mResult.FSProtectionsToApply.Add(srcDiff);
                return;
            }

            if (srcDiff.ItemFSProtection == dstDiff.ItemFSProtection)
            {
                AddDiscardedFsProtectionChange(srcDiff);
                return;
            }

            // Conflict
            srcDiff.SetItemFSProtection(
                MergeItemFSProtections(srcDiff, dstDiff));

            mResult.FSProtectionsToApply.Add(srcDiff);
        }

        /// <summary>
        /// Resolves protection onto the source diff only. Nothing happens if the destination kept
        /// its protection. The destination's value is adopted if only the destination changed it.
        /// An equal change is reported as discarded, and a divergent one is merged three-way.
        /// Unlike ProcessItemFSConflict, it never adds to FSProtectionsToApply.
        /// </summary>
        void MergeFsProtectionChangesOnSrcDiff(
            Difference srcDiff,
            Difference dstDiff)
        {
            if (!dstDiff.IsItemFSProtectionChanged)
                return;

            if (!srcDiff.IsItemFSProtectionChanged)
            {
                srcDiff.SetItemFSProtection(
                    dstDiff.ItemFSProtection);
                return;
            }

            if (srcDiff.ItemFSProtection == dstDiff.ItemFSProtection)
            {
                AddDiscardedFsProtectionChange(srcDiff);
                return;
            }

            // Conflict
            srcDiff.SetItemFSProtection(
                MergeItemFSProtections(srcDiff, dstDiff));
        }

        void ProcessModifiedOnSource(DiffChanged srcDiff)
        {
            // A copied writable xlink goes to WritableXlinkConflicts with no destination side.
            // Every other diff becomes a FileConflict in FilesModifiedOnSource, also with a null
            // destination.
            if (!XlinkChecker.IsWritableXlinkCopied(srcDiff))
            {
                mResult.FilesModifiedOnSource.Add(
                    new FileConflict(srcDiff, null));
                return;
            }

            DiffXlinkChanged srcXlinkDiff = srcDiff as DiffXlinkChanged;

            ConflictListOperations.AddConflict(mResult.WritableXlinkConflicts,
                new WritableXlinkConflict(srcXlinkDiff, null));
        }

        /// <summary>
        /// A destination diff with revision info is treated as a file and gives a FileConflict.
        /// Otherwise both diffs are handled as xlink changes, and IsWritableConflict picks the
        /// conflict type and target list.
        /// </summary>
        void ProcessContentConflict(
            DiffChanged srcDiff,
            DiffChanged dstDiff)
        {
            if (dstDiff.RevInfo != null)
            {
                mResult.FileConflicts.Add(new FileConflict(
                    srcDiff, dstDiff));
                return;
            }

            DiffXlinkChanged srcXlinkDiff = srcDiff as DiffXlinkChanged;
            DiffXlinkChanged dstXlinkDiff = dstDiff as DiffXlinkChanged;

            MergeConflictArray conflicts;
            DirectoryConflict conflict;

            if (IsWritableConflict(srcXlinkDiff, dstXlinkDiff))
            {
                conflict = new WritableXlinkConflict(
                    srcXlinkDiff, dstXlinkDiff);

                conflicts = mResult.WritableXlinkConflicts;
            }
            else
            {
                conflict = new ReadonlyXlinkConflict(
                    srcXlinkDiff, dstXlinkDiff);

                conflicts = mResult.ReadonlyXlinkConflicts;
            }

            ConflictListOperations.AddConflict(conflicts, conflict);
        }

        int MergeItemFSProtections(
            Difference srcDiff,
            Difference dstDiff)
        {
            // The source diff's base protection serves as the common-ancestor value for the bit
            // merge.
            return MergeFsProtections.Merge(
                srcDiff.BaseItemFSProtection,
                srcDiff.ItemFSProtection,
                dstDiff.ItemFSProtection);
        }

        /// <summary>
        /// Two xlink changes form a writable conflict only when both are writable and point to the
        /// same target. Their relative-server and relative-repository flags must be equal, the
        /// repository names must match unless relative, and the servers must match unless relative.
        /// </summary>
        bool IsWritableConflict(
            DiffXlinkChanged srcDiff,
            DiffXlinkChanged dstDiff)
        {
            if (!srcDiff.Xlink.Writable || !dstDiff.Xlink.Writable)
                return false;

            if (srcDiff.Xlink.RelativeServer != dstDiff.Xlink.RelativeServer)
                return false;

            if (srcDiff.Xlink.RelativeRepository != dstDiff.Xlink.RelativeRepository)
                return false;

            // After the two equality checks the flags agree across sides, so this is the case
            // where both targets are fully relative and no repository spec is compared.
            if (srcDiff.Xlink.RelativeRepository && dstDiff.Xlink.RelativeServer)
                return true;

            // With non-relative targets, a missing spec matches only another missing spec.
            if (srcDiff.Xlink.RepSpec == null)
                return (dstDiff.Xlink.RepSpec == null);

            if (dstDiff.Xlink.RepSpec == null)
                return false;

            if (!srcDiff.Xlink.RelativeRepository &&
                srcDiff.Xlink.RepSpec.Name != dstDiff.Xlink.RepSpec.Name)
                return false;

            if (srcDiff.Xlink.RelativeServer)
                return true;

            // The server is absolute here, so the servers of both specs decide.
            return srcDiff.Xlink.RepSpec.Server == dstDiff.Xlink.RepSpec.Server;
        }

        void AddDiscardedChange(DiffChanged srcDiff)
        {
            LogDiscardedByContent(srcDiff);
            mResult.DiscardedChangedsWarnings.Add(srcDiff);
        }

        void LogDiscardedByContent(DiffChanged srcDiff)
        {
            // Returning early skips formatting the message when info logging is off.
            if (!mLog.IsInfoEnabled())
                return;

            // Xlink changes are identified by the xlink GUID, other diffs by their revision id.
            if (XlinkChecker.IsXlinkDiff(srcDiff))
            {
                mLog.InfoFormat("The xlink's change for the item {0} ({1}) was discarded because it is already loaded on destination",
                    srcDiff.Path, XlinkChecker.GetXlinkFromDiff(srcDiff).GUID);
                return;
            }

            mLog.InfoFormat("The file's change for the item {0} (revid:{1}) was discarded becausethe revision content is already loaded on destination",
                    srcDiff.Path, srcDiff.RevInfo.Id);
        }

        void AddDiscardedFsProtectionChange(Difference srcDiff)
        {
            // Unlike LogDiscardedByContent, this logs without checking IsInfoEnabled.
            mLog.InfoFormat("The item FS protection conflict for the item {0} was discarded because the destination has the same one", srcDiff.Path);
            mResult.DiscardedFSProtectionsWarnings.Add(srcDiff);
        }

        internal class MatchedDiffResult
        {
            internal List<MatchedDiff> MatchedDiffs;
            internal List<DiffChanged> UnmatchedSrcDiffs;
        }

        internal class MatchedDiff
        {
            internal MatchedDiff(DiffChanged dstDiff)
            {
                DstDiff = dstDiff;
            }

            /// <summary>
            /// Inserting at the front undoes the backward scan in MatchDifferences, so SrcDiffs
            /// keeps the source order. Scanning [a, b] visits b then a and yields [a, b].
            /// </summary>
            internal void AddMatchedDiff(DiffChanged srcDiff)
            {
                if (SrcDiffs == null)
                    SrcDiffs = new List<DiffChanged>();

                SrcDiffs.Insert(0, srcDiff);
            }

            internal DiffChanged DstDiff;
            internal List<DiffChanged> SrcDiffs;
        }

        /// <summary>
        /// Indexes destination diffs by ItemId, then removes from srcDiffs every source diff whose
        /// item is in that index and attaches it to the matching entry. The passed source array is
        /// modified, which is why the caller passes a clone.
        /// </summary>
        MatchedDiffResult MatchDifferences(
            DifferenceArray srcDiffs,
            DifferenceArray dstDiffs)
        {
           Dictionary<object, MatchedDiff> pairs =
               new Dictionary<object, MatchedDiff>();

            foreach (DiffChanged dstDiff in dstDiffs)
            {
                // Dictionary.Add throws on a repeated key, so the destination list may hold at
                // most one diff per item.
                pairs.Add(dstDiff.ItemId,
                    new MatchedDiff(dstDiff));
            }

            // Walking backwards keeps the indexes of entries not yet visited valid after RemoveAt.
            for (int i = srcDiffs.Count - 1; i >= 0; i--)
            {
                DiffChanged srcDiff = srcDiffs[i] as DiffChanged;

                MatchedDiff matchedDiff;

                if (!pairs.TryGetValue(srcDiff.ItemId, out matchedDiff))
                    continue;

                matchedDiff.AddMatchedDiff(srcDiff);

                // Cleanup src diffs list. The pending src diffs (modified on source) are
                // identical in src and dst in theory, so no other operation will affect them.
                srcDiffs.RemoveAt(i);
            }

            MatchedDiffResult result = new MatchedDiffResult();
            result.MatchedDiffs = new List<MatchedDiff>(pairs.Values);

            // Whatever is left in srcDiffs has no destination counterpart.
            var unmatchedSrcDiffs = new List<DiffChanged>(srcDiffs.Count);

            foreach (DiffChanged srcDiff in srcDiffs)
                unmatchedSrcDiffs.Add(srcDiff);

            result.UnmatchedSrcDiffs = unmatchedSrcDiffs;
            return result;
        }

        MergeTreeResult mResult;

        /// <summary>
        /// Uses the same logger name as MergeTree, so both classes log under FindMerge.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("FindMerge");
    }
}
