/*
 * Provides the Difference types for a changed item and for a changed xlink. DiffChanged only
 * forwards to the base. Its short constructor gives no base revision and a base protection of
 * CLEANED_BASE_ITEM_FS, so it reports neither a content change nor a protection change.
 * DiffXlinkChanged passes null revision info to the base and keeps Xlink objects instead. It
 * overrides the content, directory and item-id members so they read those xlinks.
 */
using System;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Class to serialize and deserialize a changed item
    /// </summary>
    [Serializable]
    public class DiffChanged : Difference
    {
        public DiffChanged(RevisionInfo revInfo, int itemFSProtection, string path, long parentItemId, Difference.DiffNodeStatus status, 
                            RevisionInfo baseRevInfo, int baseItemFSProtection):
            base(revInfo, itemFSProtection, path, parentItemId, status, baseRevInfo, baseItemFSProtection)
        {
        }

        public DiffChanged(RevisionInfo revInfo, int itemFSProtection, string path, long parentItemId, Difference.DiffNodeStatus status) :
            this(revInfo, itemFSProtection, path, parentItemId, status, null, CLEANED_BASE_ITEM_FS)
        {
        }

        /// <summary>
        /// Prefixes the given string to the path as-is, so the caller supplies any separator:
        /// "/sub" and "/a.txt" give "/sub/a.txt".
        /// </summary>
        public override void AppendPath(string path)
        {
            mPath = path + mPath;
        }
    }

    /// <summary>
    /// Class to serialize and deserialize a changed xlink
    /// </summary>
    [Serializable]
    public class DiffXlinkChanged : DiffChanged
    {
        public DiffXlinkChanged(Xlink xlink, int itemFSProtection, string path, long parentItemId, Difference.DiffNodeStatus status) :
            this(xlink, itemFSProtection, path, parentItemId, status, null, CLEANED_BASE_ITEM_FS)
        {
        }

        /// <summary>
        /// The base receives null for both revision infos, so base members that read RevInfo are
        /// replaced below by xlink-based overrides.
        /// </summary>
        public DiffXlinkChanged(Xlink xlink, int itemFSProtection, string path, long parentItemId, Difference.DiffNodeStatus status,
                                Xlink baseXlink, int baseItemFSProtection) :
            base(null, itemFSProtection, path, parentItemId, status, null, baseItemFSProtection)
        {
            mXlink = xlink;
            mBaseXlink = baseXlink;
        }

        public Xlink Xlink
        {
            get { return mXlink; }
            set { mXlink = value; }
        }

        public Xlink BaseXlink
        {
            get { return mBaseXlink; }
            set { mBaseXlink = value; }
        }

        /// <summary>
        /// A content change exists only while a base xlink is set; CleanContentChange clears it,
        /// which makes this false.
        /// </summary>
        public override bool IsContentChanged
        {
            get { return mBaseXlink != null; }
        }

        public override bool IsDirectory
        {
            // An xlink is always treated as a directory, whatever it links to.
            get { return true; }
        }

        public override object ItemId
        {
            get
            {
                // Returns a boxed -1 without an xlink, otherwise the GUID, so callers compare ids
                // with Equals instead of casting.
                if (mXlink == null)
                    return -1;

                return mXlink.GUID;
            }
        }

        public override void CleanContentChange()
        {
            mBaseXlink = null;
        }

        Xlink mBaseXlink;
        Xlink mXlink;
    }
}
