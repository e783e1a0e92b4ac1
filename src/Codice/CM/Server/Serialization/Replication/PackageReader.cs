/*
 * Reads a replication metadata package from a file, either all at once as one sequential pass or
 * one section at a time. ReadPackage consumes the sections in a fixed order: revisions with their
 * children, then branches, items, labels, links, link realizations, revision merges, changesets,
 * move realizations, review comments, reviews, attributes, attribute realizations, SEIDs, ACLs and
 * replicated objects. ReadObjects and ReadReplicatedObjects instead seek to a single section
 * through SetStreamPosition before reading. Every section is a count followed by that many
 * records, each decoded by a delegate over the shared mReader. Any exception from a public read
 * method becomes a CmException with the key REPLICATION_DATA_CORRUPTED, which carries only the
 * original message.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace Codice.CM.Server.Serialization.Replication
{
    public class PackageReader : BasePackageReader
    {
        public PackageReader(string fileName) : base(fileName)
        {
        }

        public ReplicationMetadataPackage ReadPackage()
        {
            try
            {
                // Start tick used only to log how many milliseconds the whole read took.
                int iStart = Environment.TickCount;
                ReplicationMetadataPackage result = new ReplicationMetadataPackage();

                // Revisions and children come first because this method never seeks: each call
                // below starts reading where the previous one stopped. The children list goes
                // straight into the package field through the out argument.
                result.mRevs = ReadRevInfosAndChildren(out result.mChildren);
                // From here on the order of the calls must match the order of the sections in the
                // stream; swapping two of them would decode one section with the other's record
                // reader.
                result.Branches = DeserializeArray(
                    new DeserializeObject(mSerMgr.DeserializeBranchInfo));
                result.Items = DeserializeArray(
                    new DeserializeObject(mSerMgr.DeserializeItemInfo));
                result.Labels = DeserializeArray(
                    new DeserializeObject(mSerMgr.DeserializeMarkerInfo));
                result.Links = DeserializeArray(
                    new DeserializeObject(mSerMgr.DeserializeLinkInfo));
                result.LinkReals = DeserializeArray(
                    new DeserializeObject(mRepMgr.DeserializeReplicatedLinkRealization));
                result.RevisionMerges = DeserializeArray(
                    new DeserializeObject(mRepMgr.DeserializeReplicatedRevisionMerge));
                result.Changesets = DeserializeArray(
                    new DeserializeObject(mSerMgr.DeserializeChangesetInfo));
                result.MoveReals = DeserializeArray(
                    new DeserializeObject(mRepMgr.DeserializeReplicatedMoveRealization));
                result.ReviewComments = DeserializeArray(
                    new DeserializeObject(mSerMgr.DeserializeReviewCommentInfo));
                result.Reviews = DeserializeArray(
                    new DeserializeObject(mSerMgr.DeserializeReviewInfo));
                result.Attributes = DeserializeArray(
                    new DeserializeObject(mSerMgr.DeserializeAttributeInfo));
                result.AttributeReals = DeserializeArray(
                    new DeserializeObject(mRepMgr.DeserializeReplicatedAttributeRealization));
                result.SEIDs = DeserializeArray(
                    new DeserializeObject(mRepMgr.DeserializeReplicatedSEID));
                result.ACLs = DeserializeArray(
                    new DeserializeObject(Codice.CM.Server.Serialization.SerializedServerObjectManager.DeserializeACL));
                // Replicated objects are the last section and use their own loop, so no RepId is
                // stamped on them.
                result.ReplicatedObjects = DoReadReplicatedObjects();

                logSer.InfoFormat(
                    "ReplicationMetadataPackageDeserializer. size: {0}. time: {1} ms",
                    GetPackageMetadataSize(), Environment.TickCount - iStart);

                return result;
            }
            catch(Exception ex)
            {
                // Only ex.Message reaches the new exception, so callers see one error key whatever
                // went wrong.
                throw new CmException("REPLICATION_DATA_CORRUPTED", ex.Message);
            }
        }

        public List<ReplicatedObjectInfoPusher> ReadReplicatedObjects()
        {
            try
            {
                // Seeks to the section instead of relying on the current position, so this can be
                // called on its own.
                SetStreamPosition(ObjectIndex.ReplicatedObjects);
                return DoReadReplicatedObjects();
            }
            catch(Exception ex)
            {
                throw new CmException("REPLICATION_DATA_CORRUPTED", ex.Message);
            }
        }

        /// <summary>
        /// Picks the record reader for the requested section and reads only that section.
        /// ReplicatedObjects has no case here and goes through ReadReplicatedObjects instead;
        /// indexes without a case reach the assert. If the section cannot be positioned, the result
        /// is null.
        /// </summary>
        public IList ReadObjects(ObjectIndex index)
        {
            try
            {
                DeserializeObject desObject = null;

                switch(index)
                {
                    case ObjectIndex.Branches:
                        desObject = new DeserializeObject(mSerMgr.DeserializeBranchInfo);
                        break;
                    case ObjectIndex.Items:
                        desObject = new DeserializeObject(mSerMgr.DeserializeItemInfo);
                        break;
                    case ObjectIndex.Labels:
                        desObject = new DeserializeObject(mSerMgr.DeserializeMarkerInfo);
                        break;
                    case ObjectIndex.Links:
                        desObject = new DeserializeObject(mSerMgr.DeserializeLinkInfo);
                        break;
                    case ObjectIndex.LinkReals:
                        desObject = new DeserializeObject(
                            mRepMgr.DeserializeReplicatedLinkRealization);
                        break;
                    case ObjectIndex.RevisionMerges:
                        desObject = new DeserializeObject(
                            mRepMgr.DeserializeReplicatedRevisionMerge);
                        break;
                    case ObjectIndex.Changesets:
                        desObject = new DeserializeObject(
                            mSerMgr.DeserializeChangesetInfo);
                        break;
                    case ObjectIndex.MoveReals:
                        desObject = new DeserializeObject(
                            mRepMgr.DeserializeReplicatedMoveRealization);
                        break;
                    case ObjectIndex.Attributes:
                        desObject = new DeserializeObject(
                            mSerMgr.DeserializeAttributeInfo);
                        break;
                    case ObjectIndex.AttributeReals:
                        desObject = new DeserializeObject(
                            mRepMgr.DeserializeReplicatedAttributeRealization);
                        break;
                    case ObjectIndex.Reviews:
                        desObject = new DeserializeObject(
                            mSerMgr.DeserializeReviewInfo);
                        break;
                    case ObjectIndex.ReviewComments:
                        desObject = new DeserializeObject(
                            mSerMgr.DeserializeReviewCommentInfo);
                        break;
                    case ObjectIndex.ACLs:
                        desObject = new DeserializeObject(
                            Codice.CM.Server.Serialization.SerializedServerObjectManager.DeserializeACL);
                        break;
                    case ObjectIndex.SEIDs:
                        desObject = new DeserializeObject(mRepMgr.DeserializeReplicatedSEID);
                        break;
                    default:
                        CmAssert.AssertFalse(true);
                        break;
                }

                return DeserializeArray(index, desObject);
            }
            catch(Exception ex)
            {
                throw new CmException("REPLICATION_DATA_CORRUPTED", ex.Message);
            }
        }

        /// <summary>
        /// Public entry point to the base class's revision reader; the caller's list is passed
        /// through unchanged.
        /// </summary>
        public RevisionInfo ReadRevisionInfoAndChildren(IList children)
        {
            return ReadRevInfoAndChildren(children);
        }

        /// <summary>
        /// Lets the base class decode child entries as ChildItem values through mChildSer.
        /// </summary>
        protected override ChildItem ReadChildItem(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            return mChildSer.ReadChildAsChildItem(reader);
        }

        /// <summary>
        /// Reads a uint count and then calls the delegate that many times on mReader, so a count of
        /// 3 yields exactly three records and a count of 0 yields an empty list, never null.
        /// </summary>
        private ArrayList DeserializeArray(BasePackageReader.DeserializeObject deser)
        {
            uint count = ReadCount();

            ArrayList result = new ArrayList();

            for(uint i = 0; i < count; i++)
            {
                object deserObj = deser(mReader);
                // Records that are RepObjectInfo take the RepId of mRepSource; any other record is
                // added as it was decoded.
                if (deserObj is RepObjectInfo)
                    ((RepObjectInfo)deserObj).RepId = mRepSource.RepId;

                result.Add(deserObj);
            }

            return result;
        }

        private ArrayList DeserializeArray(ObjectIndex index, 
            BasePackageReader.DeserializeObject deser)
        {
            // A section that cannot be positioned gives null, which callers can tell apart from an
            // empty list for a section that holds zero records.
            if (!SetStreamPosition(index))
                return null;

            return DeserializeArray(deser);
        }

        /// <summary>
        /// Same count-then-records layout as DeserializeArray, but typed and with a cast of every
        /// record to ReplicatedObjectInfoPusher.
        /// </summary>
        private List<ReplicatedObjectInfoPusher> DoReadReplicatedObjects()
        {
            uint count = ReadCount();

            List<ReplicatedObjectInfoPusher> result = new List<ReplicatedObjectInfoPusher>();

            for(uint i = 0; i < count; i++)
            {
                var obj = 
                    (ReplicatedObjectInfoPusher)mRepMgr.DeserializeReplicatedObjectInfoPusher(mReader);

                result.Add(obj);
            }

            return result;
        }

        /// <summary>
        /// One manager instance per reader, shared by every deserialization call of this reader.
        /// </summary>
        private ReplicationObjectManager mRepMgr = new ReplicationObjectManager();
        private SerializedObjectManager mSerMgr = new SerializedObjectManager(null, false, false);
        private ChildItemSerializer mChildSer = new ChildItemSerializer();
    }
}
