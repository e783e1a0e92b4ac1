/*
 * Static helpers for CM paths separated by "/": splitting a path into name and parent, joining,
 * containment tests and renaming. They also build a DiffMoved and rewrite a path through a list of
 * moves. ApplyMoveOperationsOnPath repeats passes over the moves, applying each one whose source
 * contains the current path, until a pass applies none.
 */
namespace Codice.CM.Common.Merge
{
    using System;
    using Codice.CM.Common.Tree;

    public class MergePathOperations
    {
        /// <summary>
        /// Returns the last part of the given CM path (i.e. the file name or the directory name).
        /// </summary>
        /// <param name="cmPath">CM path to analyze.</param>
        /// <returns>File or directory name contained in the path.</returns>
        public static string GetName(string cmPath)
        {
            return GetName(cmPath, "/");
        }

        /// <summary>
        /// Only the first character of the separator is searched. "/a/b" gives "b", the root gives
        /// an empty string, and a path with no separator is returned whole because LastIndexOf
        /// returns -1.
        /// </summary>
        public static string GetName(string path, string separator)
        {
            if (path == null || path == string.Empty)
            {
                return string.Empty;
            }

            if (path == separator)
                return string.Empty;

            string fileName = path.Substring(path.LastIndexOf(separator[0]) + 1);

            return fileName;
        }

        public static string GetParent(string cmPath)
        {
            return GetParent(cmPath, "/");
        }

        /// <summary>
        /// "/a/b" gives "/a"; "/a" has its separator at position 0 and gives the root; the root
        /// itself is returned unchanged.
        /// </summary>
        public static string GetParent(string path, string separator)
        {
            if (path == null || path == string.Empty)
            {
                return string.Empty;
            }

            if (path == separator)
                return path;

            int pos = path.LastIndexOf(separator[0]);

            if (pos == 0)
                return separator;

            return path.Substring(0, pos);
        }

        public static string CombineCmPath(string path1, string path2)
        {
            return CombinePath(path1, path2, "/");
        }

        /// <summary>
        /// Joining to the root avoids a double separator: ("/", "a") gives "/a", and ("/x", "a")
        /// gives "/x/a".
        /// </summary>
        public static string CombinePath(string path1, string path2, string separator)
        {
            if (path1 == separator)
                return path1 + path2;

            return path1 + separator + path2;
        }

        public static bool IsInsidePathOrSamePath(string path, string folder)
        {
            if (path == folder)
                return true;

            return IsInsidePath(path, folder);
        }

        /// <summary>
        /// Adding the trailing slash keeps "/ab" from counting as inside "/a". A path equal to the
        /// folder returns false here, which IsInsidePathOrSamePath covers.
        /// </summary>
        public static bool IsInsidePath(string path, string folder)
        {
            folder = GetPathWithSlash(folder);

            return path.StartsWith(folder, StringComparison.Ordinal);
        }

        public static string ApplyMoveOperationsOnPath(
            string path, System.Collections.ArrayList movedList)
        {
            return ProcessMoveOperationsOnPath(path, movedList, null, true);
        }

        public static string RenameItem(string cmPath, string newName)
        {
            if (cmPath == "/")
                return cmPath;

            string parent = GetParent(cmPath);

            return CombineCmPath(parent, newName);
        }

        internal static string GetPathWithSlash(string path)
        {
            if (path.EndsWith("/", StringComparison.Ordinal))
                return path;

            return path + "/";
        }

        internal static DiffMoved CreateMoveOperation(
            string srcPath, long srcParentItemId,
            string dstPath, long dstParentItemId,
            RevisionInfo revInfo, int itemFSProtection)
        {
            return new DiffMoved(revInfo, itemFSProtection, srcPath, srcParentItemId, dstPath, dstParentItemId);
        }

        /// <summary>
        /// Builds a rename as a move that keeps the same parent id for source and destination:
        /// "/d/old" with "new" gives "/d/old" to "/d/new".
        /// </summary>
        internal static DiffMoved RenameDestination(Difference diffOp, string newName)
        {
            string oldPath = diffOp.Path;
            string newPath = MergePathOperations.RenameItem(oldPath, newName);

            DiffMoved move = CreateMoveOperation(
                oldPath, diffOp.ParentItemId, newPath, diffOp.ParentItemId,
                diffOp.RevInfo, diffOp.ItemFSProtection);

            return move;
        }

        /// <summary>
        /// Works on a clone of the list, so the caller's list is not changed. Each pass skips
        /// renames merged by DiscardRename. It maps the move's source and destination back through
        /// the moves already used in this pass. If the optional filter is given, moves whose source
        /// does not hold it are skipped. The move is then applied to the path when the path lies at
        /// or under the checked end. Moves used in a pass are removed, and a move that failed to
        /// match may match later because the path has changed. Example: "/a/f.txt" with move /a to
        /// /b becomes "/b/f.txt", and the next pass finds nothing.
        /// </summary>
        private static string ProcessMoveOperationsOnPath(
            string path, System.Collections.ArrayList movedList, string filter, bool bApply)
        {
            System.Collections.IList movedWorking = (movedList.Clone() as System.Collections.IList);

            System.Collections.ArrayList processedMoved;
            do
            {
                processedMoved = new System.Collections.ArrayList();

                System.Collections.ArrayList completedMoved = new System.Collections.ArrayList();
                foreach (DiffMoved movedOp in movedWorking)
                {
                    if (DiscardRename(movedOp, processedMoved))
                    {
                        // This operation was a rename that has been combined with an
                        // earlier moved operation, so we discard it
                        continue;
                    }

                    string oldPath = ApplyPreviousMoves(movedOp.SrcPath, completedMoved);
                    string newPath = ApplyPreviousMoves(movedOp.DstPath, completedMoved);

                    if (filter != null)
                    {
                        if (!IsInsidePathOrSamePath(filter, oldPath))
                        {
                            continue;
                        }
                    }

                    string pathToCheck = bApply ? oldPath : newPath;
                    if (!IsInsidePathOrSamePath(path, pathToCheck))
                    {
                        continue;
                    }

                    if (bApply)
                    {
                        path = ProcessMovedOnPath(path, oldPath, newPath);
                    }
                    else
                    {
                        path = ProcessMovedOnPath(path, newPath, oldPath);
                    }

                    processedMoved.Add(movedOp);
                    completedMoved.Add(movedOp);
                }

                foreach (DiffMoved m in processedMoved)
                {
                    movedWorking.Remove(m);
                }
            }
            while (processedMoved.Count > 0);

            return path;
        }

        /// <summary>
        /// Called with bApply false, so each earlier move is undone on the path: a path at or under
        /// the destination gets its destination prefix replaced by the source.
        /// </summary>
        private static string ApplyPreviousMoves(
            string path, System.Collections.IList movedProcessed)
        {
            foreach (DiffMoved move in movedProcessed)
            {
                System.Collections.ArrayList partialMoved = new System.Collections.ArrayList(1);
                partialMoved.Add(move);

                path = ProcessMoveOperationsOnPath(
                    path, partialMoved, null, false);
            }

            return path;
        }

        /// <summary>
        /// When an already processed move of the same item was a rename inside one directory, and
        /// this move is too, this one is marked processed and skipped. Returning right after the
        /// Add keeps the loop from continuing over the list it just changed.
        /// </summary>
        private static bool DiscardRename(DiffMoved move, System.Collections.IList processed)
        {
            foreach (DiffMoved processedMove in processed)
            {
                // If they refer to the same item...
                if (!move.ItemId.Equals(processedMove.ItemId))
                    continue;

                string srcParent = GetParent(move.SrcPath);
                string dstParent = GetParent(move.DstPath);
                // ...and if the source is in the same directory as the destination...
                if (srcParent != dstParent)
                    continue;

                string processedSrcParent = GetParent(processedMove.SrcPath);
                string processedDstParent = GetParent(processedMove.DstPath);

                // ...and the processed one is also a rename...
                if (processedSrcParent != processedDstParent)
                    continue;

                // We are processing a rename operation, not an actual move operation
                processed.Add(move);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The caller has already checked that the path starts with oldPath, so the prefix is
        /// swapped: "/a/f" with "/a" and "/b" gives "/b/f". The root is returned unchanged.
        /// </summary>
        private static string ProcessMovedOnPath(string path, string oldPath, string newPath)
        {
            if (path == "/")
                return path;

            path = path.Substring(oldPath.Length);

            return newPath + path;
        }
    }
}
