using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Server.Merge
{
    public static class MergeToUnsolvedConflictsChecker
    {
        /// <summary>
        /// Decides whether a merge must stop because some conflict stays unsolved. Directory and
        /// read-only xlink conflicts always block; file conflicts block only when the server cannot
        /// solve them; writable xlink conflicts block unless solving on the server and every one
        /// can be exploded.
        /// </summary>
        public static bool HasConflictsThatCannotBeSolved(
            MergeTreeResult merges, MergeConflictArray solvedConflicts, bool bSolveConflictInServer)
        {
            HashSet<DirectoryConflict> indexedSolvedDirConflicts = GetIndexedSolvedDirConflicts(solvedConflicts);

            if (HasUnsolvedDirectoryConflicts(
                    merges.GetAllDirectoryConflictsWithoutXlinkConflicts(), indexedSolvedDirConflicts))
                return true;

            if (HasUnsolvedDirectoryConflicts(
                    merges.ReadonlyXlinkConflicts, indexedSolvedDirConflicts))
                return true;

            bool bHasUnsolvedFileConflicts = HashUnsolvedFileConflicts(
                merges.FileConflicts, solvedConflicts);

            // When the server solves conflicts, unsolved file conflicts alone do not block the
            // merge.
            if (bHasUnsolvedFileConflicts && !bSolveConflictInServer)
                return true;

            bool bHasUnsolvedXlinkConflicts = HasUnsolvedDirectoryConflicts(
                merges.WritableXlinkConflicts, indexedSolvedDirConflicts);

            if (!bHasUnsolvedXlinkConflicts)
                return false;

            if (!bSolveConflictInServer)
                return true;

            // Every writable xlink conflict is checked, not only the unsolved ones, so one
            // non-explodable conflict blocks the merge.
            foreach (WritableXlinkConflict xlinkDirConflict in merges.WritableXlinkConflicts)
            {
                if (!CanXlinkConflictBeExploded(xlinkDirConflict))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true as soon as one file conflict has no solved counterpart; an empty conflict
        /// list never blocks, and a null or empty solved list always does when there are conflicts.
        /// </summary>
        internal static bool HashUnsolvedFileConflicts(
            MergeConflictArray fileConflicts, MergeConflictArray solvedConflicts)
        {
            if (fileConflicts.Count == 0)
                return false;

            if (solvedConflicts == null || solvedConflicts.Count == 0)
                return true;

            HashSet<FileConflict> indexedSolvedFileConflicts = GetIndexedSolvedFileConflicts(
                solvedConflicts);

            // The solved array may hold only directory conflicts, leaving nothing to match
            // against.
            if (indexedSolvedFileConflicts.Count == 0)
                return true;

            foreach (FileConflict fileCfl in fileConflicts)
            {
                if (!indexedSolvedFileConflicts.Contains(fileCfl))
                    return true;
            }

            return false;
        }

        static bool HasUnsolvedDirectoryConflicts(
            IList dirConflicts, HashSet<DirectoryConflict> indexedSolvedDirConflicts)
        {
            if (dirConflicts.Count == 0)
                return false;

            // A null index comes from a null solved array and means nothing was solved.
            if (indexedSolvedDirConflicts == null || indexedSolvedDirConflicts.Count == 0)
                return true;

            foreach (DirectoryConflict dirCfl in dirConflicts)
            {
                if (!indexedSolvedDirConflicts.Contains(dirCfl))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Collects the leading directory conflicts of the solved array and stops at the first
        /// entry that is not one, so directory conflicts must come first. Returns null when the
        /// array is null.
        /// </summary>
        static HashSet<DirectoryConflict> GetIndexedSolvedDirConflicts(
            MergeConflictArray solvedConflicts)
        {
            if (solvedConflicts == null)
                return null;

            HashSet<DirectoryConflict> indexedSolvedConflicts = new HashSet<DirectoryConflict>();

            for (int i = 0; i < solvedConflicts.Count; i++)
            {
                DirectoryConflict dirCfl = solvedConflicts[i] as DirectoryConflict;

                // Entries after the first non-directory conflict are never indexed, even if they
                // are directory conflicts.
                if (dirCfl == null)
                    return indexedSolvedConflicts;

                indexedSolvedConflicts.Add(dirCfl);
            }

            return indexedSolvedConflicts;
        }

        static HashSet<FileConflict> GetIndexedSolvedFileConflicts(MergeConflictArray solvedConflicts)
        {
            // We need a special comparer for solved file conflicts because the extended changeset info
            // may be provided or not depending on the source of the serialized conflicts (client => list proxy
            // or the merger => replica data store). The only comparison valid in both cases is comparing
            // the ItemId by hand. Using the default Equals method will cause the comparison to fail when the
            // extended changeset is provided only in one of the two compared conflicts.

            HashSet<FileConflict> indexedSolvedDirConflicts =
                new HashSet<FileConflict>(new SolveFileConflictComparer());

            // Walks backwards so only the trailing run of intermediate file conflicts is indexed;
            // scanning stops at the first other entry.
            for (int i = solvedConflicts.Count - 1; i >= 0; i--)
            {
                // In case of a postmerge only the file conflicts at the beginning of the array are all
                // of them (base class) while the ones in the last part of the array are from the
                // intermediate file conflicts type.
                IntermediateFileConflict interfileCfl = solvedConflicts[i] as IntermediateFileConflict;

                if (interfileCfl == null)
                    return indexedSolvedDirConflicts;

                indexedSolvedDirConflicts.Add(interfileCfl);
            }

            return indexedSolvedDirConflicts;
        }

        /// <summary>
        /// An xlink conflict can be exploded only when each side that is present is a relative
        /// xlink to the root.
        /// </summary>
        static bool CanXlinkConflictBeExploded(WritableXlinkConflict conflict)
        {
            // If both source and destination are null there's something wrong. However it's
            // not a conflict that cannot be solved (and this scenario should no really ever happen anyway)
            return IsValidXlinkDiff(conflict.Src) &&
                IsValidXlinkDiff(conflict.Dst);
        }

        static bool IsValidXlinkDiff(DiffXlinkChanged diff)
        {
            // Null is fine, the conflict doesn't involve this actor
            if (diff == null)
                return true;

            // Only relative xlinks pointing to the root are valid
            return diff.Xlink.RelativeServer && diff.Xlink.Root == "/";
        }

        /// <summary>
        /// Matches solved file conflicts only by the source item id, so two conflicts on the same
        /// item are equal whatever else differs.
        /// </summary>
        class SolveFileConflictComparer : IEqualityComparer<FileConflict>
        {
            public bool Equals(FileConflict x, FileConflict y)
            {
                return x.Src.ItemId.Equals(y.Src.ItemId);
            }

            public int GetHashCode(FileConflict obj)
            {
                return obj.Src.ItemId.GetHashCode();
            }
        }
    }
}
