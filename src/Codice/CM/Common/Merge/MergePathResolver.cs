namespace Codice.CM.Common.Merge
{
    public class MergePathResolver
    {
        public MergePathResolver(IPathFinder finder)
        {
            mFinder = finder;
        }

        public string GetDifferencePath(Difference diff)
        {
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                case Difference.DiffNodeStatus.Moved:
                    // Added and moved refer to the new path
                    return CalculateNewPath(diff);
                case Difference.DiffNodeStatus.Deleted:
                case Difference.DiffNodeStatus.Changed:
                    // Deleted and changed refer to the existing path
                    return CalculateExistingPath(diff);
            }
            return null;
        }

        public string GetMovedSrcPath(DiffMoved diff)
        {
            return CalculateExistingPath(diff.SrcPath, diff.ItemId);
        }

        public string GetMovedDstPath(DiffMoved diff)
        {
            return CalculateNewPath(diff.DstPath, diff.ItemId, diff.DstParentItemId);
        }

        public string GetDifferencePathToUndo(Difference diff)
        {
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                case Difference.DiffNodeStatus.Moved:
                case Difference.DiffNodeStatus.Changed:
                    // Undo a added, moved or changed item would mean to refer to the existing path
                    return CalculateExistingPath(diff);
                case Difference.DiffNodeStatus.Deleted:
                    // Undo a deleted item would mean to refer to the new path
                    return CalculateNewPath(diff);
            }
            return null;
        }

        public string GetMovedSrcPathToUndo(DiffMoved diff)
        {
            return CalculateNewPath(diff.SrcPath, diff.ItemId, diff.SrcParentItemId);
        }

 
        public string GetMovedDstPathToUndo(DiffMoved diff)
        {
            return CalculateExistingPath(diff.DstPath, diff.ItemId);
        }

        /// <summary>
        /// Keeps the given path when the finder confirms it for this item; otherwise asks the
        /// finder for the item's current path, which may be null.
        /// </summary>
        protected virtual string GetValidPath(string path, object itemId)
        {
            if (mFinder.IsValidPathForItem(path, itemId))
                return path;

            return mFinder.GetItemPath(itemId);
        }

        private string CalculateExistingPath(Difference diff)
        {
            return CalculateExistingPath(diff.Path, diff.ItemId);
        }

        private string CalculateExistingPath(string path, object itemId)
        {
            return GetValidPath(path, itemId);
        }

        private string CalculateNewPath(Difference diff)
        {
            return CalculateNewPath(diff.Path, diff.ItemId, diff.ParentItemId);
        }

        private string CalculateNewPath(string path, object itemId, long parentItemId)
        {
            // if parent doesn't exist, we will add the diff to the root folder
            if ((parentItemId == -1) && (path == "/"))
            {
                return path;
            }

            // if an expected operation item path doesn't exist, we will return the path using
            // the parent item id (the virtual path is returned)
            string parentPath = GetValidPath(
                MergePathOperations.GetParent(path), parentItemId);

            // If the parent path cannot be found, the whole path is null.
            if (parentPath == null)
                return null;

            return MergePathOperations.CombineCmPath(
                parentPath, MergePathOperations.GetName(path));
        }

        IPathFinder mFinder;

        public interface IPathFinder
        {
            string GetItemPath(object itemId);
            bool IsValidPathForItem(string cmPath, object itemId);
        }
    }
}
