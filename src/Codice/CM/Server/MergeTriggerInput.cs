/*
 * Turns a merge result into trigger input lines, appending each line as a string to the caller's
 * ArrayList. FillMergeInput first maps a set of terminal result statuses to a single token and
 * stops. Otherwise, when there are no conflicts, it adds NO_MERGES_DETECTED. When conflicts exist,
 * AddMergeOperations walks every conflict and pending-operation collection in a fixed order. Each
 * difference is rendered by GetDifferenceStr, which picks a short prefix from the difference
 * status and adds the quoted path and a changeset number or xlink target. No state is kept between
 * calls.
 */
using System.Collections;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using DifferenceArray = Codice.CM.Common.Serialization.DifferenceArray;
using MergeConflictArray = Codice.CM.Common.Serialization.MergeConflictArray;

namespace Codice.CM.Server
{
    public static class MergeTriggerInput
    {
        /// <summary>
        /// A null result adds nothing, and input must not be null. Statuses not named in the switch
        /// fall through to the conflict check below.
        /// </summary>
        public static void FillMergeInput(MergeResult result, ArrayList input)
        {
            if (result == null)
                return;

            // Each listed status adds exactly one token and returns at once, so no conflict lines
            // are produced for it even if the result carries conflicts.
            switch (result.ResultStatus)
            {
                case MergeResultStatus.NotConnected:
                {
                    input.Add("CONTRIBUTORS_NOT_CONNECTED");
                    return;
                }

                case MergeResultStatus.InvalidInterval:
                {
                    input.Add("INVALID_CSET_INTERVAL");
                    return;
                }

                case MergeResultStatus.AncestorNotFound:
                {
                    input.Add("ANCESTOR_NOT_FOUND");
                    return;
                }

                case MergeResultStatus.MergeNotNeededAlreadyConnected:
                {
                    input.Add("CONTRIBUTORS_ALREADY_CONNECTED");
                    return;
                }

                case MergeResultStatus.AlreadySubtracted:
                {
                    input.Add("SOURCE_ALREADY_SUBTRACTED");
                    return;
                }
            }

            // A missing conflict tree and an empty one are treated the same, giving one
            // NO_MERGES_DETECTED line.
            if (result.ResultConflicts == null
                || result.ResultConflicts.IsEmpty())
            {
                input.Add("NO_MERGES_DETECTED");
                return;
            }

            AddMergeOperations(result.ResultConflicts, input);
        }

        /// <summary>
        /// The order of lines in the output follows the order of these calls: directory conflicts,
        /// file conflicts, writable xlink merges, files modified on source, then adds, deletes,
        /// moves and protection changes. MOVE_DELETE and DELETE_MOVE are each written for two
        /// different collections, so the tag alone does not tell which collection a line came from.
        /// </summary>
        static void AddMergeOperations(MergeTreeResult merges, ArrayList input)
        {
            AddDirectoryConflicts("DIVERGENT_MOVE", merges.DivergentMoveConflicts, input);
            AddDirectoryConflicts("CYCLE", merges.CyleMoveConflicts, input);
            AddDirectoryConflicts("EVIL_TWIN", merges.EvilTwins, input);
            AddDirectoryConflicts("MOVE_DELETE", merges.MoveDeleteConflicts, input);
            AddDirectoryConflicts("MOVE_DELETE", merges.MoveSourceDeleteConflicts, input);
            AddDirectoryConflicts("DELETE_MOVE", merges.DeleteMoveConflicts, input);
            AddDirectoryConflicts("DELETE_MOVE", merges.DeleteMoveSourceConflicts, input);
            AddDirectoryConflicts("MOVE_EVIL_TWIN", merges.MovedEvilTwins, input);
            AddDirectoryConflicts("ADD_MOVE", merges.AddMoveConflicts, input);
            AddDirectoryConflicts("MOVE_ADD", merges.MoveAddConflicts, input);
            AddDirectoryConflicts("LOADED_TWICE", merges.LoadedTwiceConflicts, input);
            AddDirectoryConflicts("CHANGE_DELETE", merges.ChangeDeleteConflicts, input);
            AddDirectoryConflicts("DELETE_CHANGE", merges.DeleteChangeConflicts, input);
            AddDirectoryConflicts("XLINK_CONFLICT", merges.ReadonlyXlinkConflicts, input);

            AddFileConflicts(merges.FileConflicts, input);
            AddXlinkWritableConflicts(merges.WritableXlinkConflicts, input);
            AddFileModifiedOnSource(merges.FilesModifiedOnSource, input);

            AddOperationsToApply(merges.AddsToApply, input);
            AddOperationsToApply(merges.DeletesToApply, input);
            AddOperationsToApply(merges.MovesToApply, input);
            AddOperationsToApply(merges.FSProtectionsToApply, input);
        }

        /// <summary>
        /// Writes one line per conflict, for example EVIL_TWIN [SRC] A "/a.c" cs:12 - [DST] A
        /// "/a.c" cs:15. Every element is cast to DirectoryConflict, so an element of another type
        /// makes the foreach throw InvalidCastException.
        /// </summary>
        static void AddDirectoryConflicts(
            string conflicType,
            MergeConflictArray conflicts,
            ArrayList input)
        {
            foreach (DirectoryConflict conflict in conflicts)
            {
                input.Add(string.Format("{0} [SRC] {1} - [DST] {2}",
                    conflicType,
                    GetDifferenceStr(conflict.SrcDiff),
                    GetDifferenceStr(conflict.DstDiff)));
            }
        }

        /// <summary>
        /// Unlike other directory conflicts, a writable xlink conflict may have no destination
        /// side, and then only the [SRC] part is written.
        /// </summary>
        static void AddXlinkWritableConflicts(
            MergeConflictArray conflicts,
            ArrayList input)
        {
            foreach (DirectoryConflict conflict in conflicts)
            {
                if (conflict.DstDiff == null)
                {
                    input.Add(string.Format("XLINK_MERGE [SRC] {0}", GetDifferenceStr(conflict.SrcDiff)));
                    continue;
                }

                input.Add(string.Format("XLINK_MERGE [SRC] {0} - [DST] {1}",
                    GetDifferenceStr(conflict.SrcDiff),
                    GetDifferenceStr(conflict.DstDiff)));
            }
        }

        /// <summary>
        /// Both sides use content-only formatting, so a change to file-system protection is not
        /// shown here even when one is present.
        /// </summary>
        static void AddFileConflicts(MergeConflictArray fileConflicts, ArrayList input)
        {
            foreach (FileConflict conflict in fileConflicts)
            {
                input.Add(string.Format("FILE_CONFLICT [SRC] {0} - [DST] {1}",
                    GetOnlyContentChangedDifferenceStr(conflict.Src),
                    GetOnlyContentChangedDifferenceStr(conflict.Dst)));
            }
        }

        /// <summary>
        /// Only the source side of each entry is written, with no tag in front, so these lines look
        /// like plain C lines.
        /// </summary>
        static void AddFileModifiedOnSource(
            MergeConflictArray filesModifiedOnSource, ArrayList input)
        {
            foreach (FileConflict conflict in filesModifiedOnSource)
            {
                input.Add(GetOnlyContentChangedDifferenceStr(conflict.Src));
            }
        }

        /// <summary>
        /// Each pending operation becomes one untagged line, such as D "/old.txt" cs:7.
        /// </summary>
        static void AddOperationsToApply(DifferenceArray opsToApply, ArrayList input)
        {
            foreach (Difference aDiff in opsToApply)
            {
                input.Add(GetDifferenceStr(aDiff));
            }
        }

        /// <summary>
        /// A status outside the four handled ones gives an empty string, and callers still add that
        /// empty text to the output. A Moved difference is cast to DiffMoved, so a moved difference
        /// of another type throws.
        /// </summary>
        static string GetDifferenceStr(Difference diff)
        {
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    return GetAddedDifferenceStr(diff);

                case Difference.DiffNodeStatus.Changed:
                    return GetChangedDifferenceStr(diff);

                case Difference.DiffNodeStatus.Deleted:
                    return GetDeletedDifferenceStr(diff);

                case Difference.DiffNodeStatus.Moved:
                    return GetMovedDifferenceStr((DiffMoved)diff);
            }

            return string.Empty;
        }

        /// <summary>
        /// An added xlink shows its target instead of a changeset. For example, a file gives A
        /// "/src/a.c" cs:42.
        /// </summary>
        static string GetAddedDifferenceStr(Difference diff)
        {
            DiffXlinkChanged diffXlink = diff as DiffXlinkChanged;
            if (diffXlink != null)
                return string.Format("A \"{0}\" {1}", diff.Path, GetXlinkStr(diffXlink.Xlink));

            return string.Format("A \"{0}\" cs:{1}", diff.Path, diff.RevInfo.Changeset);
        }

        /// <summary>
        /// Three outcomes are possible: protection-only changes give an FS line with old and new
        /// octal modes, content-only or xlink changes use the content form, and changes to both
        /// content and protection give a C line showing the mode and changeset for each side.
        /// </summary>
        static string GetChangedDifferenceStr(Difference diff)
        {
            if (diff.OnlyChangedItemFsProtection)
                return string.Format("FS \"{0}\" {1} (base {2})",
                    diff.Path,
                    GetFsProtectionStr(diff.ItemFSProtection),
                    GetFsProtectionStr(diff.BaseItemFSProtection));

            // Xlinks always take the content form, even if their protection changed.
            if (!diff.IsItemFSProtectionChanged || diff is DiffXlinkChanged)
                return GetOnlyContentChangedDifferenceStr(diff);

            return string.Format("C \"{0}\" {1} cs:{2} (base {3} cs:{4})",
                diff.Path,
                GetFsProtectionStr(diff.ItemFSProtection),
                diff.RevInfo.Changeset,
                GetFsProtectionStr(diff.BaseItemFSProtection),
                diff.Base.Changeset);
        }

        /// <summary>
        /// The base changeset comes from diff.Base. For example, C "/a.c" cs:20 (base cs:15).
        /// </summary>
        static string GetOnlyContentChangedDifferenceStr(Difference diff)
        {
            DiffXlinkChanged diffXlinkChanged = diff as DiffXlinkChanged;
            if (diffXlinkChanged != null)
            {
                return string.Format("C \"{0}\" {1} (base {2})",
                    diff.Path,
                    GetXlinkStr(diffXlinkChanged.Xlink),
                    GetXlinkStr(diffXlinkChanged.BaseXlink));
            }

            return string.Format("C \"{0}\" cs:{1} (base cs:{2})",
                diff.Path, diff.RevInfo.Changeset, diff.Base.Changeset);
        }

        /// <summary>
        /// Same layout as the added form, but with a D prefix.
        /// </summary>
        static string GetDeletedDifferenceStr(Difference diff)
        {
            DiffXlinkChanged diffXlinkDeletion = diff as DiffXlinkChanged;
            if (diffXlinkDeletion != null)
                return string.Format("D \"{0}\" {1}", diff.Path, GetXlinkStr(diffXlinkDeletion.Xlink));

            return string.Format("D \"{0}\" cs:{1}", diff.Path, diff.RevInfo.Changeset);
        }

        /// <summary>
        /// Shows both the old and new paths together with the changeset that holds the move.
        /// </summary>
        static string GetMovedDifferenceStr(DiffMoved mv)
        {
            return string.Format(
                "M \"{0}\" -> \"{1}\" cs:{2}", mv.SrcPath, mv.DstPath, mv.RevInfo.Changeset);
        }

        /// <summary>
        /// Writable xlinks get a w prefix. When an xlink is relative, the literal words
        /// relativeRepository or relativeServer replace the repository name or server.
        /// </summary>
        static string GetXlinkStr(Codice.CM.Common.Tree.Xlink xlink)
        {
            return string.Format(
                "{0}Xlink -> {1} {2}@{3}@{4}",
                xlink.Writable ? "w" : string.Empty,
                xlink.Root,
                xlink.ChangesetGuid,
                xlink.RelativeRepository ? "relativeRepository" : xlink.RepSpec.Name,
                xlink.RelativeServer ? "relativeServer" : xlink.RepSpec.Server);
        }

        /// <summary>
        /// A value of -1 means no protection is set. Any other value is written in base 8, so 420
        /// becomes "644" and 493 becomes "755".
        /// </summary>
        static string GetFsProtectionStr(int itemFsProtection)
        {
            if (itemFsProtection == -1)
                return "not_defined";

            return System.Convert.ToString(itemFsProtection, 8);
        }
    }
}
