/*
 * Describes one entry of a directory listing: ChildItem names a file or directory and its revision
 * ids, and ChildXlink marks an entry that points to an Xlink instead of a file revision. Ids and
 * protection that no constructor sets stay at -1.
 */
using System;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common
{
    [Serializable]
    public class ChildItem
    {
        public string Name;
        public bool IsDirectory;
        public long DirectoryRevisionId = -1L;
        public long FileRevisionId = -1L;
        public long FileItemId = -1L;
        public int ItemFSProtection = -1;

        public ChildItem()
        {
        }

        /// <summary>
        /// Leaves FileItemId at -1 and IsDirectory false; the five-argument overload adds the item
        /// id.
        /// </summary>
        public ChildItem(string name, long dirRevId, long revId, int itemFSProtection)
        {
            Name = name;
            DirectoryRevisionId = dirRevId;
            FileRevisionId = revId;
            ItemFSProtection = itemFSProtection;
        }

        public ChildItem(
            string name, long dirRevId, long revId,
            long itemId, int itemFSProtection) :
            this(name, dirRevId, revId, itemFSProtection)
        {
            FileItemId = itemId;
        }
    }

    [Serializable]
    public class ChildXlink : ChildItem
    {
        public Xlink Xlink;

        public ChildXlink()
        {
            IsDirectory = false;
        }

        /// <summary>
        /// Takes the entry name from the Xlink and passes -1 as the file revision; a null xlink
        /// throws before the base constructor runs.
        /// </summary>
        public ChildXlink(Xlink xlink, long dirRevId, int itemFSProtection) :
            base(xlink.Name, dirRevId, -1L, itemFSProtection)
        {
            IsDirectory = false;
            Xlink = xlink;
        }

        public static bool IsChildXlinkInfo(ChildItem childItem)
        {
            return childItem is ChildXlink;
        }

        public static Xlink GetXlink(ChildItem childItem)
        {
            // The as-cast gives null for a plain ChildItem, so this throws; check IsChildXlinkInfo
            // first.
            return (childItem as ChildXlink).Xlink;
        }
    }
}
