using System;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Represents a virtual path. A virtual path is the one that an item doesn't have before the merge
    /// because it has been removed or renamed. The virtual path is needed to restore the conflict directory added or changed
    /// attached to a locally deleted or moved directory
    /// </summary>
    public class MergeVirtualPath
    {
        public const string VIRTUAL_PATH_SUFFIX = "8A406708-28BF-4c7e-BB71-DF6179473868";

        /// <summary>
        /// Item ids that are Guids come from xlinks, which cannot get a virtual name, so they are
        /// refused. Example: "/a/b" with id 7 becomes "/a/b_7_" followed by the suffix constant.
        /// </summary>
        public static string GetVirtualPath(string cmPath, object itemId)
        {
            if (itemId is Guid)
                throw new NotSupportedException(string.Format("Can't rename [{0}] xlink, the operation is not supported. Contact with Plastic SCM at support@vendor.example to get more help about this scenario.", cmPath));

            string parentItem = MergePathOperations.GetParent(cmPath);
            string virtualName = string.Format("{0}{1}", MergePathOperations.GetName(cmPath),
                GetVirtualSuffix(itemId));

            return MergePathOperations.CombineCmPath(parentItem, virtualName);
        }

        private static string GetVirtualSuffix(object itemId)
        {
            return string.Format("_{0}_{1}", itemId.ToString(), VIRTUAL_PATH_SUFFIX);
        }

        public static bool IsVirtualPath(string cmPath, object itemId)
        {
            if (cmPath == null || cmPath == string.Empty)
                return false;

            string lastName = MergePathOperations.GetName(cmPath);

            // Only the last path element is checked, and the item id must match too.
            return lastName.EndsWith(GetVirtualSuffix(itemId));
        }

        /// <summary>
        /// Returns the real path in the local database
        /// </summary>
        public static string GetRealPath(string cmVirtualPath, object itemId)
        {
            if (cmVirtualPath == null || cmVirtualPath == string.Empty)
                return cmVirtualPath;

            string suffix = GetVirtualSuffix(itemId);
            // Cuts at the first place the suffix appears anywhere in the path, so virtual parents
            // are removed along with everything after them.
            int pos = cmVirtualPath.IndexOf(suffix);
            if (pos < 0)
                return cmVirtualPath;

            return cmVirtualPath.Substring(0, pos);
        }
    }
}
