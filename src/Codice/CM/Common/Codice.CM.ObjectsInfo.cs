using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Triggers;

namespace Codice.CM.Common
{
    /// <summary>
    /// A changeset with its branch, root revision and parent links.
    /// </summary>
    [Serializable]
    public class ChangesetInfo : RepObjectInfo
    {
        public long ChangesetId;

        /// <remarks>
        /// The id of the branch to where this changeset belongs.
        /// </remarks>
        public long BranchId;

        /// <remarks>
        /// The id of the revision in the root item.
        /// </remarks>
        public long RootRevId;

        /// <remarks>
        /// The parent change set in the tree
        /// </remarks>
        public long ParentId;

        /// <summary>
        /// Whether this changeset is complete or not
        /// </summary>
        public bool bIsComplete;
    }

    /// <summary>
    /// Definition on how to render the branch explorer UI, data for the Branch Explorer UI
    /// </summary>
    public class BranchExplorerData
    {
        #region Public Data

        /// <summary>
        /// The list of branches to render
        /// </summary>
        public List<Branch> Branches;

        /// <summary>
        /// The list of changesets to render
        /// </summary>
        public List<Changeset> Changesets;

        /// <summary>
        /// The list of mergelinks to render
        /// </summary>
        public List<MergeLink> MergeLinks;

        /// <summary>
        /// The list of labels to render, rendered as detached tags from changesets
        /// </summary>
        public List<Label> Labels;

        #endregion

        #region Helper objects to transfer the data

        /// <summary>
        /// Branch
        /// </summary>
        public class Branch : IBranchNameResolverData
        {
            /// <summary>
            /// GUIDs travel as two longs, high and low halves, to keep transfer compact.
            /// </summary>
            public long BrId;
            public long GuidHigh;
            public long GuidLow;
            public string FullName;
            public DateTime TimeStamp;
            public long ParentBrId;
            public long HeadCset;

            /// <summary>
            /// Explicit implementation maps the resolver view to BrId, ParentBrId and FullName;
            /// setting the name overwrites FullName.
            /// </summary>
            long IBranchNameResolverData.BranchId
            {
                get { return BrId; }
            }

            long IBranchNameResolverData.ParentBranchId
            {
                get { return ParentBrId; }
            }

            string IBranchNameResolverData.BranchName
            {
                get { return FullName; }
                set { FullName = value; }
            }
        }

        /// <summary>
        /// Changeset info
        /// </summary>
        public class Changeset
        {
            public long CsetId;
            public long ObjectId;
            public string ReplicationSourceRepServer;
            public string ReplicationSourceRepName;
            public long GuidHigh;
            public long GuidLow;
            public DateTime TimeStamp;
            public long BrId;
            public long ParentCsetId;
            /// <summary>
            /// Owner identity kept as a string for transfer.
            /// </summary>
            public string SeidData;
        }

        /// <summary>
        /// Mergelink info
        /// </summary>
        public class MergeLink
        {
            /// <summary>
            /// Source and destination are given by changeset GUID halves, not ids.
            /// </summary>
            public long GuidHigh;
            public long GuidLow;
            public long SourceGuidHigh;
            public long SourceGuidLow;
            public long DestinationGuidHigh;
            public long DestinationGuidLow;
            public string Name;
        }

        /// <summary>
        /// Label info
        /// </summary>
        public class Label
        {
            public long LabelId;
            public string Name;
            public long BrId;
            public long GuidHigh;
            public long GuidLow;
            /// <summary>
            /// Changeset the label is attached to, drawn as a tag on it.
            /// </summary>
            public long CsetId;
        }

        #endregion
    }
}
