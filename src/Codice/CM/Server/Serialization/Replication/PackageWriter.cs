/*
 * Writes a replication package to a file in one forward pass, going back to fill in values once
 * they are known. The constructor writes the version string and the replication info, then a
 * 32-bit size slot and one 64-bit offset slot per object kind, and records the slot positions.
 * Each Serialize method patches its kind's slot with the current position, writes a count and the
 * objects, and then writes continue at the end of the file. Close patches the size slot and keeps
 * the file; Dispose or Cancel closes it and deletes it.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.LogWrapper;

namespace Codice.CM.Server.Serialization.Replication
{
    public class PackageWriter
    {
        public PackageWriter(Guid trId, ReplicationOperationInfo replInfo)
        {
            // FileMode.Create truncates any existing file of that name, so a package for the same
            // id starts from scratch.
            string filename = ServerPackageIO.GetPackageFile(trId, false);

            mFile = new FileStream(filename, FileMode.Create);
            mWriter = new PlasticBinaryWriter(mFile);
            mWriter.WriteString(PackageConst.PLASTIC_PACKAGE_VERSION);

            // The replication info is written before any slot, so it sits at a fixed place right
            // after the version string.
            WriteReplicationInfo(replInfo);

            // This first pushed offset is the package-size slot; it stays on the stack until Close
            // pops it in WritePackageSize.
            PushCountOffset();

            // Reserves a zeroed Int64 per object kind and remembers where; a section written later
            // stores its start position in this slot.
            AddIndexEntry(ObjectIndex.TreeNodes);
            AddIndexEntry(ObjectIndex.Branches);
            AddIndexEntry(ObjectIndex.Items);
            AddIndexEntry(ObjectIndex.Labels);
            AddIndexEntry(ObjectIndex.Links);
            AddIndexEntry(ObjectIndex.LinkReals);
            AddIndexEntry(ObjectIndex.RevisionMerges);
            AddIndexEntry(ObjectIndex.Changesets);
            AddIndexEntry(ObjectIndex.MoveReals);
            AddIndexEntry(ObjectIndex.Attributes);
            AddIndexEntry(ObjectIndex.AttributeReals);
            AddIndexEntry(ObjectIndex.ReviewComments);
            AddIndexEntry(ObjectIndex.Reviews);
            AddIndexEntry(ObjectIndex.ACLs);
            AddIndexEntry(ObjectIndex.SEIDs);
            AddIndexEntry(ObjectIndex.ReplicatedObjects);
        }

        /// <summary>
        /// The write order differs from the slot order (attributes come before reviews here), which
        /// is allowed because readers find each section by its stored offset.
        /// </summary>
        public void SerializeReplicationPackage(WritableReplicationMetadataPackage pkg)
        {
            SerializeTreeNodes(pkg.TreeNodes);
            SerializeBranches(pkg.Branches);
            SerializeItems(pkg.Items);
            SerializeLabels(pkg.Labels);
            SerializeLinks(pkg.Links);
            SerializeLinkReals(pkg.LinkReals);
            SerializeRevisionMerges(pkg.RevisionMerges);
            SerializeChangesets(pkg.Changesets);
            SerializeMoveReals(pkg.MoveReals);
            SerializeReviewComments(pkg.ReviewComments);
            SerializeReviews(pkg.Reviews);
            SerializeAttributes(pkg.Attributes);
            SerializeAttributeReals(pkg.AttributeReals);
            SerializeSEIDs(pkg.SEIDs);
            SerializeACLs(pkg.ACLs);
            SerializeReplicatedObjects(pkg.ReplicatedObjects);
        }

        public void Close()
        {
            // Must run before the writer is closed; it also needs the tree-node count offset to
            // have been popped already, so that the size slot is the one on top of the stack.
            WritePackageSize();

            mWriter.Close();
            mFile.Close();

            mLog.DebugFormat("Closing package file {0}", mFile.Name);
        }

        /// <summary>
        /// Unlike Close, this discards the package: the file is deleted after closing.
        /// </summary>
        public void Dispose()
        {
            // A null stream means a previous Dispose already deleted the file, so a repeated call
            // does nothing.
            if (mFile == null)
                return;

            mWriter.Close();

            mFile.Close();

            if (!File.Exists(mFile.Name))
                return;

            try
            {
                File.Delete(mFile.Name);
                // The field is cleared only after a successful delete; if deletion fails, only a
                // warning is logged and GetFile still returns the name.
                mFile = null;
            }
            catch
            {
                mLog.Warn("Error deleting the fetched package");
            }
        }

        /// <summary>
        /// Cancelling is the same as disposing: the partly written package is removed.
        /// </summary>
        public void Cancel()
        {
            Dispose();
        }

        /// <summary>
        /// Returns null once Dispose has deleted the file; after Close it still returns the file
        /// name.
        /// </summary>
        public string GetFile()
        {
            if (mFile == null)
                return null;
            mLog.DebugFormat("Retrieving file name {0}", mFile.Name);
            return mFile.Name;
        }

        /// <summary>
        /// Writes a zero UInt32 placeholder and remembers its position; each push must be matched
        /// by one WriteCount or WritePackageSize pop.
        /// </summary>
        public void PushCountOffset()
        {
            mCountOffset.Push(mFile.Position);
            mWriter.WriteUInt32(0);
        }

        public void WriteCount(uint count)
        {
            CmAssert.AssertTrue(mCountOffset.Count > 0);

            // Pops the most recent placeholder, so nested counts are filled in reverse order of
            // pushing.
            mFile.Position = (long)mCountOffset.Pop();
            mWriter.WriteUInt32(count);

            // Returns to the end so that later writes append instead of overwriting earlier data.
            mFile.Seek(0, SeekOrigin.End);
        }

        /// <summary>
        /// Patches the kind's slot with the offset where its section starts, e.g. a section
        /// starting at byte 2048 writes 2048 into that slot.
        /// </summary>
        public void WriteIndexEntry(ObjectIndex entry)
        {
            long position = mFile.Position;

            // The indexer throws for a kind that the constructor did not reserve, so every kind
            // written here must also be listed in the constructor.
            mFile.Position = mIndex[entry];

            mWriter.WriteInt64(position);

            mFile.Seek(0, SeekOrigin.End);
        }

        public void SerializeACLs(IList acls)
        {
            WriteIndexEntry(ObjectIndex.ACLs);

            // A null list still writes a zero count, so readers always find a count at the section
            // start; the loop is then skipped.
            if (!WriteCount(acls))
                return;

            foreach (Acl acl in acls)
                SerializedServerObjectManager.SerializeACL(acl, mWriter);
        }

        public void SerializeAttributeReals(IList attributeReals)
        {
            WriteIndexEntry(ObjectIndex.AttributeReals);

            if (!WriteCount(attributeReals))
                return;

            foreach (ReplicatedAttributeRealization attReal in attributeReals)
                mReplicator.SerializeReplicatedAttributeRealization(attReal, mWriter);
        }

        public void SerializeAttributes(IList attributes)
        {
            WriteIndexEntry(ObjectIndex.Attributes);

            if (!WriteCount(attributes))
                return;

            foreach (AttributeInfo att in attributes)
                mSerializator.SerializeAttributeInfo(att, mWriter);
        }

        public void SerializeReviews(IList reviews)
        {
            WriteIndexEntry(ObjectIndex.Reviews);

            if (!WriteCount(reviews))
                return;

            foreach (ReviewInfo mReview in reviews)
                mSerializator.SerializeReviewInfo(mReview, mWriter);
        }

        public void SerializeReviewComments(IList reviewComments)
        {
            WriteIndexEntry(ObjectIndex.ReviewComments);

            if (!WriteCount(reviewComments))
                return;

            foreach (ReviewCommentInfo reviewComment in reviewComments)
                mSerializator.SerializeReviewCommentInfo(reviewComment, mWriter);
        }

        public void SerializeBranches(IList branches)
        {
            WriteIndexEntry(ObjectIndex.Branches);

            if (!WriteCount(branches))
                return;

            foreach (BranchInfo branch in branches)
                mSerializator.SerializeBranchInfo(branch, mWriter);
        }

        public void SerializeChangesets(IList changesets)
        {
            WriteIndexEntry(ObjectIndex.Changesets);

            if (!WriteCount(changesets))
                return;

            foreach (ChangesetInfo changeset in changesets)
                mSerializator.SerializeChangesetInfo(changeset, mWriter);
        }

        public void SerializeItems(IList items)
        {
            WriteIndexEntry(ObjectIndex.Items);

            if (!WriteCount(items))
                return;

            foreach (ItemInfo item in items)
                mSerializator.SerializeItemInfo(item, mWriter);
        }

        public void SerializeLabels(IList labels)
        {
            WriteIndexEntry(ObjectIndex.Labels);

            if (!WriteCount(labels))
                return;

            foreach (MarkerInfo label in labels)
                mSerializator.SerializeMarkerInfo(label, mWriter);
        }

        public void SerializeLinkReals(IList linkReals)
        {
            WriteIndexEntry(ObjectIndex.LinkReals);

            if (!WriteCount(linkReals))
                return;

            foreach (ReplicatedLinkRealization linkReal in linkReals)
                mReplicator.SerializeReplicatedLinkRealization(linkReal, mWriter);
        }

        public void SerializeLinks(IList links)
        {
            WriteIndexEntry(ObjectIndex.Links);

            if (!WriteCount(links))
                return;

            foreach (LinkInfo link in links)
                mSerializator.SerializeLinkInfo(link, mWriter);
        }

        public void SerializeMoveReals(IList moveReals)
        {
            WriteIndexEntry(ObjectIndex.MoveReals);

            if (!WriteCount(moveReals))
                return;

            foreach (ReplicatedMoveRealization moveReal in moveReals)
                mReplicator.SerializeReplicatedMoveRealization(moveReal, mWriter);
        }

        public void SerializeRevisionMerges(IList revMerges)
        {
            WriteIndexEntry(ObjectIndex.RevisionMerges);

            if (!WriteCount(revMerges))
                return;

            foreach (ReplicatedRevisionMerge revMerge in revMerges)
                mReplicator.SerializeReplicatedRevisionMerge(
                    revMerge, mWriter);
        }

        /// <summary>
        /// Uses the List overload of WriteCount but writes the same layout as the IList sections.
        /// </summary>
        public void SerializeReplicatedObjects(List<ReplicatedObjectInfoPusher> replicatedObjects)
        {
            WriteIndexEntry(ObjectIndex.ReplicatedObjects);

            if (!WriteCount(replicatedObjects))
                return;

            foreach (ReplicatedObjectInfoPusher replObj in replicatedObjects)
                mReplicator.SerializeReplicatedObjectInfoPusher(
                    replObj, mWriter);
        }

        /// <summary>
        /// Writes one tree node as its revision info; directories add a child count and one entry
        /// per child.
        /// </summary>
        public void SerializeTreeNode(TreeNode node)
        {
            mSerializator.SerializeRevisionInfo(node.RevInfo, mWriter);

            // Files carry no child data, so the record ends right after the revision info.
            if (node.RevInfo.Type != EnumRevisionType.enDirectory)
                return;

            // The count is written even when it is zero, so a reader can always read it for a
            // directory.
            mWriter.WriteUInt32((uint)node.ChildrenCount);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                // The returned item may be the shared reusable instance, so it is written
                // immediately, before the next child overwrites it.
                ChildItem childItem = GetChildItemToSerialize(child);
                mChildSerializer.WriteChild(mWriter, childItem);
            }
        }

        public void SerializeSEIDs(IList seids)
        {
            WriteIndexEntry(ObjectIndex.SEIDs);

            if (!WriteCount(seids))
                return;

            foreach (ReplicatedSEID seid in seids)
                mReplicator.SerializeReplicatedSEID(seid, mWriter);
        }

        /// <summary>
        /// Same contract as the IList overload: it writes the count, or 0 for null and returns
        /// false so the caller skips its loop.
        /// </summary>
        protected bool WriteCount(List<ReplicatedObjectInfoPusher> array)
        {
            if (array == null)
            {
                mWriter.WriteInt32(0);
                return false;
            }

            mWriter.WriteInt32(array.Count);

            return true;
        }

        /// <summary>
        /// Signed Int32 counts here differ from the UInt32 placeholder counts that tree nodes use.
        /// </summary>
        protected bool WriteCount(IList array)
        {
            if (array == null)
            {
                mWriter.WriteInt32(0);
                return false;
            }

            mWriter.WriteInt32(array.Count);

            return true;
        }

        /// <summary>
        /// Tree nodes get a back-patched UInt32 count instead of an upfront Int32 one, with the
        /// count written in front of the nodes once they are all serialized.
        /// </summary>
        void SerializeTreeNodes(IList nodes)
        {
            WriteIndexEntry(ObjectIndex.TreeNodes);

            // Pushed on top of the package-size offset; it has to be popped by the WriteCount
            // below before Close runs.
            PushCountOffset();

            foreach (TreeNode node in nodes)
                SerializeTreeNode(node);

            WriteCount((uint)nodes.Count);
        }

        /// <summary>
        /// Stores the end-of-data position, which is the total package length, in the size slot
        /// reserved by the constructor, e.g. 5000 when data ends at byte 5000.
        /// </summary>
        void WritePackageSize()
        {
            long endOffset = mFile.Position;

            mFile.Position = (long)mCountOffset.Pop();

            // The 64-bit position is cast to 32 bits because the slot is a UInt32.
            mWriter.WriteUInt32((uint)endOffset);

            mFile.Seek(0, SeekOrigin.End);
        }

        void WriteReplicationInfo(ReplicationOperationInfo replicationInfo)
        {
            ReplicationSourceInfoSerializer.SerializeReplicationInfo(mWriter, replicationInfo);
        }

        /// <summary>
        /// Slot positions are unique per kind; adding the same kind twice would make Dictionary.Add
        /// throw.
        /// </summary>
        void AddIndexEntry(ObjectIndex entry)
        {
            long position = mFile.Position;

            mWriter.WriteInt64(0);

            mIndex.Add(entry, position);
        }

        /// <summary>
        /// Xlinks get a new ChildXlink object; every other child reuses one shared ChildItem to
        /// avoid an allocation per child.
        /// </summary>
        ChildItem GetChildItemToSerialize(TreeNode child)
        {
            // Xlink children are written with -1 in place of a revision id.
            if (XlinkTreeNode.IsXlinkNode(child))
                return new ChildXlink(
                    XlinkTreeNode.GetXlink(child),
                    -1,
                    child.ItemFSProtection);

            // Every field of the reused item is set on each call, so no values from the previous
            // child remain.
            mChildItemToReuse.Name = child.Name;
            mChildItemToReuse.ItemFSProtection = child.ItemFSProtection;

            // Reference nodes take their revision id and directory flag from the reference itself
            // instead of from RevInfo.
            if (ReferenceTreeNode.IsReference(child))
            {
                ReferenceTreeNode refNode = (ReferenceTreeNode)child;

                mChildItemToReuse.FileRevisionId = refNode.RevId;
                mChildItemToReuse.IsDirectory = refNode.IsDirectory();

                return mChildItemToReuse;
            }

            // A plain node's revision id and directory flag come from its RevInfo.
            mChildItemToReuse.FileRevisionId = child.RevInfo.Id;
            mChildItemToReuse.IsDirectory = child.RevInfo.Type == EnumRevisionType.enDirectory;

            return mChildItemToReuse;
        }


        private FileStream mFile;
        private PlasticBinaryWriter mWriter;

        private SerializedObjectManager mSerializator =
            new SerializedObjectManager(null, false, false);

        private ReplicationObjectManager mReplicator =
            new ReplicationObjectManager();
        /// <summary>
        /// Maps each object kind to the file position of its offset slot, filled in by
        /// AddIndexEntry.
        /// </summary>
        private Dictionary<ObjectIndex, long> mIndex =
            new Dictionary<ObjectIndex, long>();

        private ChildItemSerializer mChildSerializer = new ChildItemSerializer();

        /// <summary>
        /// Holds file positions of placeholders still to be filled in; the bottom entry is always
        /// the package-size slot.
        /// </summary>
        Stack mCountOffset = new Stack();
        /// <summary>
        /// Shared across calls of GetChildItemToSerialize; it is only valid until the next
        /// non-xlink child is prepared.
        /// </summary>
        ChildItem mChildItemToReuse = new ChildItem();

        static readonly ILog mLog = LogManager.GetLogger("Replication");

    }
}
