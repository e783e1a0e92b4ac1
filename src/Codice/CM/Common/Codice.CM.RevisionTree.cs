/*
 * Wraps a ChangesetInfo in a node with parent and child links so changesets can be arranged as a
 * tree; Id, GUID, ChangesetId and ParentId read straight from the wrapped info, and
 * ChangesetExtendedInfo adds a branch name.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common
{
    /// <remarks>
    /// Serializable ChangesetInfo, used in maps.
    /// </remarks>
    [Serializable]
    public class ChangesetTreeNode
    {
        private ChangesetInfo mChangesetInfo;
        /// <summary>
        /// Untyped and left null by the constructor, so it has to be created before children are
        /// added.
        /// </summary>
        public IList Children;
        public ChangesetTreeNode Parent;

        public ChangesetTreeNode(ChangesetInfo csetInfo)
        {
            // With a null info every property throws on access.
            mChangesetInfo = csetInfo;
        }

        public long Id
        {
            get { return mChangesetInfo.Id; }
        }

        public System.Guid GUID
        {
            get { return mChangesetInfo.GUID; }
        }

        public long ChangesetId
        {
            get { return mChangesetInfo.ChangesetId; }
        }

        public long ParentId
        {
            get { return mChangesetInfo.ParentId; }
        }
    };

    [Serializable]
    public class ChangesetExtendedInfo : ChangesetInfo
    {
        public string BranchName;
    }
}
