/*
 * Builds and sends check-ins of files at the root against a test server's item handler. The
 * constructor reads the parent changeset's recursive tree once and starts a changed root node.
 * Add, Change, Delete and Move append children to that root, and Add and Change upload the content
 * at once through WithContent, so the data is stored before the tree refers to it. TryCheckIn and
 * CheckIn send the same root with the parent id and never clear it, so one builder describes one
 * check-in. ReadContent is a separate static helper that downloads a revision's data and inflates
 * it if needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Tests.Server
{
    /// <summary>
    /// Builds the changed tree of a check-in on top of a changeset the way a client does (files
    /// at the root only): new content is uploaded first under ids the server hands out, then the
    /// tree goes to CheckIn with the parent changeset.
    /// </summary>
    internal class ChangesetBuilder
    {
        internal ChangesetBuilder(IItemHandler items, RepId repId, long parentCsetId)
        {
            mItems = items;
            mRepId = repId;
            mParentCsetId = parentCsetId;

            // The parent tree is read only here. GetServerRevision searches its direct children,
            // so Change, Delete and Move find only files at the root.
            mServerTree = items.GetChangesetTree(
                repId, parentCsetId, "/", TreeOptions.Recursive).Data;

            // The root keeps the parent's root revision, is marked Normal and carries only
            // directory check-in data. The changes live in its children.
            mRoot = new TreeChangedNode(string.Empty, mServerTree.RevInfo, TreeNodeStatus.Normal);
            mRoot.CheckinData = new CheckinItemData();
            mRoot.CheckinData.Type = EnumRevisionType.enDirectory;
        }

        internal ChangesetBuilder Add(string name, string content)
        {
            RevisionInfo revInfo = new RevisionInfo();
            // The revision doesn't exist on the server yet, so its ids are -1. The item id is a
            // local negative number: the first Add gets -11, the next -12.
            revInfo.Id = -1;
            revInfo.Changeset = -1;
            revInfo.ItemId = --mLocalItemId;
            revInfo.ParentId = -1;
            revInfo.CheckedOut = true;
            revInfo.Type = EnumRevisionType.enTextFile;

            mRoot.AddChild(WithContent(
                new TreeChangedNode(name, revInfo, TreeNodeStatus.Added), content));
            return this;
        }

        internal ChangesetBuilder Change(string name, string content)
        {
            // The node keeps the server's revision of the existing file. The new content and
            // checked-out flag from WithContent are what make it a change.
            mRoot.AddChild(WithContent(
                new TreeChangedNode(name, GetServerRevision(name), TreeNodeStatus.Normal), content));
            return this;
        }

        internal ChangesetBuilder Delete(string name)
        {
            // A deletion carries no content. An unknown name throws from GetServerRevision before
            // anything is added.
            mRoot.AddChild(new TreeChangedNode(
                name, GetServerRevision(name), TreeNodeStatus.Deleted));
            return this;
        }

        internal ChangesetBuilder Move(string name, string newName)
        {
            RevisionInfo revInfo = GetServerRevision(name);

            // A move is a pair of nodes that share one revision and point at each other. The
            // destination repeats the type, hash and size because the content doesn't change.
            TreeMovedNode src = new TreeMovedNode(name, revInfo, TreeNodeStatus.MovedSrc);
            TreeMovedNode dst = new TreeMovedNode(newName, revInfo, TreeNodeStatus.MovedDst);
            dst.CheckinData = new CheckinItemData();
            dst.CheckinData.Type = revInfo.Type;
            dst.CheckinData.Hash = revInfo.Hash;
            dst.CheckinData.Size = revInfo.Size;
            src.SetMoveReference(dst);
            dst.SetMoveReference(src);

            mRoot.AddChild(src);
            mRoot.AddChild(dst);
            return this;
        }

        /// <summary>
        /// An xlink child at the root, as the client sends it: no revision, named by the xlink.
        /// </summary>
        internal ChangesetBuilder WithXlink(Xlink xlink, TreeNodeStatus status)
        {
            // The node has no revision, and the status passed in decides whether the xlink is
            // added or left Normal.
            TreeChangedNode node = new TreeChangedNode(xlink.Name, null, status);
            node.Xlink = xlink;
            mRoot.AddChild(node);
            return this;
        }

        internal ChangesetBuilder CheckOutRoot()
        {
            mRoot.CheckedOut = true;
            return this;
        }

        /// <summary>
        /// The check a client runs before a check-in, asking for items that would be checked in
        /// with the data they already have.
        /// </summary>
        internal CheckinException[] TryCheckIn(long branchId)
        {
            TryCheckinSource source = new TryCheckinSource();
            source.loadedChangesetId = mParentCsetId;
            source.bCheckChanged = true;
            // An empty array means no pending merge links are sent.
            source.pendingMergeLinks = new SerializedPendingMergeLinks(new Codice.CM.Common.Merge.PendingMergeLink[0]);

            return mItems.TryCheckIn(
                mRepId, branchId, new SerializedTreeChangedNode(mRepId, mRoot, true), source);
        }

        internal CheckInResult CheckIn(long branchId, string comment)
        {
            CheckinSource source = new CheckinSource();
            // The server compares this parent with the branch head, and an older parent raises
            // CmMergeNeededException.
            source.parentCset = mParentCsetId;
            source.comment = comment;
            source.pendingMergeLinks = new SerializedPendingMergeLinks(new Codice.CM.Common.Merge.PendingMergeLink[0]);

            return mItems.CheckIn(
                mRepId, branchId, new SerializedTreeChangedNode(mRepId, mRoot, true), source);
        }

        /// <summary>
        /// The content of a file revision, read back as the client reads it.
        /// </summary>
        internal static string ReadContent(IItemHandler items, RepId repId, RevisionInfo revInfo)
        {
            // Offset 0 reads from the start, and only the packet's first file record is read.
            DataPacket packet = items.GetObjectData(repId, revInfo.Id, EnumDataType.enData, 0);
            PacketFileReader reader = packet.GetReader();
            try
            {
                PacketFileReader.FileData data = reader.ReadFileData();

                // Anything that is not ZLib, such as WithContent's uncompressed uploads, is
                // decoded as UTF-8 directly.
                if ((EnumCompressionType)data.compression != EnumCompressionType.ZLib)
                    return Encoding.UTF8.GetString(data.Data);

                using (ZLibStream zlib = new ZLibStream(
                    new MemoryStream(data.Data), CompressionMode.Decompress))
                using (StreamReader text = new StreamReader(zlib, Encoding.UTF8))
                {
                    return text.ReadToEnd();
                }
            }
            finally
            {
                reader.CloseRead();
            }
        }

        TreeChangedNode WithContent(TreeChangedNode node, string content)
        {
            byte[] data = Encoding.UTF8.GetBytes(content);
            // One id is reserved on the server and the content is stored under it in a single
            // uncompressed segment, before NewId refers to it.
            long newId = (long)mItems.GetNewRepositoryIds(mRepId, 1)[0];

            ObjectDataInfo objData = new ObjectDataInfo();
            objData.Id = newId;
            objData.Data = data;
            objData.bLastSegment = true;
            objData.CompressionType = EnumCompressionType.None;
            objData.DataType = EnumDataType.enData;
            mItems.SetObjectData(mRepId, newId, objData, 0);

            node.CheckedOut = true;
            node.CheckinData = new CheckinItemData();
            node.CheckinData.NewId = newId;
            node.CheckinData.Size = data.Length;
            node.CheckinData.Type = EnumRevisionType.enTextFile;
            // The hash and size cover the raw UTF-8 bytes, so "hello\n" has a size of 6.
            using (var hash = CryptoServices.GetHashAlgorithm(false))
                node.CheckinData.Hash = Convert.ToBase64String(hash.ComputeHash(data));
            return node;
        }

        RevisionInfo GetServerRevision(string name)
        {
            foreach (TreeNode child in mServerTree.Children)
            {
                // The match is on the exact name, and the first match wins.
                if (child.Name == name)
                    return child.RevInfo;
            }

            throw new ArgumentException("No such file in the parent changeset: " + name);
        }

        readonly IItemHandler mItems;
        readonly RepId mRepId;
        readonly long mParentCsetId;
        readonly TreeNode mServerTree;
        readonly TreeChangedNode mRoot;
        /// <summary>
        /// Add decrements this before using it, so local ids start at -11.
        /// </summary>
        long mLocalItemId = -10;
    }
}
