/*
 * Reads a replication package from disk. The constructor checks the version string, then reads the
 * source info, the metadata size and an index of section offsets. Later calls seek to a section
 * through that index and read counts and revisions from the shared stream. The FileStream and
 * reader stay open in fields until Close or Dispose, and Dispose also deletes the file. Unexpected
 * read failures are rethrown as CmException with REPLICATION_DATA_CORRUPTED, carrying the original
 * message.
 */
using System;
using System.IO;
using System.Collections;

using Codice.LogWrapper;

using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    public class BasePackageReader
    {
        public delegate object DeserializeObject(PlasticBinaryReader reader);

        public BasePackageReader(string fileName)
        {
            try
            {
                mFileName = fileName;

                mFile = new FileStream(fileName, FileMode.Open);
                mReader = new PlasticBinaryReader(mFile);

                // The header layout is fixed: version string, replication info, metadata size,
                // then the index. A mismatched version stops the import before anything else is
                // read.
                string version = mReader.ReadString();
                if (version != PackageConst.PLASTIC_PACKAGE_VERSION)
                    throw new CmException("ERROR_CANT_IMPORT_INVALID_PACKAGE");

                mRepSource = ReplicationSourceInfoSerializer.DeserializeReplicationInfo(mReader);
                mPackageMetadataSize = ReadCount();
                ReadIndex();
            }
            catch (CmException)
            {
                // CmExceptions, such as the invalid-package one above, pass through unchanged;
                // only other failures are wrapped as corrupted data.
                throw;
            }
            catch (Exception e)
            {
                throw new CmException("REPLICATION_DATA_CORRUPTED", new object[] { e.Message });
            }
        }

        public uint GetPackageMetadataSize()
        {
            return mPackageMetadataSize;
        }

        /// <summary>
        /// Returns early once mFile is null, so a second Close does nothing.
        /// </summary>
        public void Close()
        {
            if (mFile == null)
                return;

            mReader.Close();

            if (mFile != null)
            {
                mFile.Close();
                mFile = null;
            }
        }

        /// <summary>
        /// Closes the package and deletes its file; a failure here is logged as a warning rather
        /// than thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Close();
                if (File.Exists(mFileName))
                    File.Delete(mFileName);
            }
            catch
            {
                logSer.WarnFormat("The replication package {0} could not be deleted.", mFileName);
            }
        }

        public ReplicationOperationInfo GetSource() { return mRepSource; }

        public IList GetRevisions()
        {
            IList children;

            return ReadRevInfosAndChildren(out children);
        }

        /// <summary>
        /// Reads from the current stream position, which the caller must already have set. It reads
        /// a UInt32 revision count, then each revision with any child entries that follow it. The
        /// children of every directory are collected into one flat list.
        /// </summary>
        protected IList ReadRevInfosAndChildren(out IList children)
        {
            children = new ArrayList();

            try
            {
                ArrayList rres = new ArrayList();

                uint count = ReadCount();
                for (uint i = 0; i < count; i++)
                    rres.Add(ReadRevInfoAndChildren(children));

                return rres;
            }
            catch (Exception e)
            {
                throw new CmException("REPLICATION_DATA_CORRUPTED", new object[] { e.Message });
            }
        }

        protected RevisionInfo ReadRevInfoAndChildren(IList children)
        {
            RevisionInfo result = mSerMgr.DeserializeRevisionInfo(mReader);
            // Each revision is stamped with the repository id read from the package header.
            result.RepId = mRepSource.RepId;

            // If it's not a directory we are done
            if (result.Type != EnumRevisionType.enDirectory)
                return result;

            // Otherwise, we need to return the child items
            uint count = ReadCount();
            for (uint i = 0; i < count; i++)
            {
                ChildItem ch = ReadChildItem(mReader);
                if (ch != null)
                {
                    ch.DirectoryRevisionId = result.Id;
                    children.Add(ch);
                }
            }

            return result;
        }

        /// <summary>
        /// The base version only moves the reader past the entry and returns null, so no child is
        /// collected unless a subclass overrides it to build a ChildItem.
        /// </summary>
        protected virtual ChildItem ReadChildItem(PlasticBinaryReader reader)
        {
            mChildSer.ReadChild(reader);
            return null;
        }

        /// <summary>
        /// Seeks to the section for index and reads its UInt32 count; a section absent from the
        /// package yields 0 without reading.
        /// </summary>
        public uint ReadCount(ObjectIndex index)
        {
            try
            {
                if (!SetStreamPosition(index))
                    return 0;
                return ReadCount();
            }
            catch (Exception e)
            {
                throw new CmException("REPLICATION_DATA_CORRUPTED", new object[] {
                    e.Message + ". ReadCount error: " + index });
            }
        }

        /// <summary>
        /// Each entry is one Int64 stream offset read in this fixed order, so the order must match
        /// the order in which the package was written.
        /// </summary>
        private void ReadIndex()
        {
            ReadIndexEntry(ObjectIndex.TreeNodes);
            ReadIndexEntry(ObjectIndex.Branches);
            ReadIndexEntry(ObjectIndex.Items);
            ReadIndexEntry(ObjectIndex.Labels);
            ReadIndexEntry(ObjectIndex.Links);
            ReadIndexEntry(ObjectIndex.LinkReals);
            ReadIndexEntry(ObjectIndex.RevisionMerges);
            ReadIndexEntry(ObjectIndex.Changesets);
            ReadIndexEntry(ObjectIndex.MoveReals);
            ReadIndexEntry(ObjectIndex.Attributes);
            ReadIndexEntry(ObjectIndex.AttributeReals);
            ReadIndexEntry(ObjectIndex.ReviewComments);
            ReadIndexEntry(ObjectIndex.Reviews);
            ReadIndexEntry(ObjectIndex.ACLs);
            ReadIndexEntry(ObjectIndex.SEIDs);
            ReadIndexEntry(ObjectIndex.ReplicatedObjects);
        }

        private void ReadIndexEntry(ObjectIndex entry)
        {
            mIndex.Add(entry, mReader.ReadInt64());
        }

        protected uint ReadCount()
        {
            return mReader.ReadUInt32();
        }

        protected bool SetStreamPosition(ObjectIndex index)
        {
            long position = (long)mIndex[index];
            // An entry may be missing in the package (e.g. ACLs aren't always replicated)
            if (position == 0)
                return false;

            mFile.Position = position;
            return true;
        }

        protected ReplicationOperationInfo mRepSource;
        protected PlasticBinaryReader mReader;

        private uint mPackageMetadataSize;

        private string mFileName;
        private FileStream mFile;
        /// <summary>
        /// Maps each ObjectIndex section to its Int64 file offset; an offset of 0 marks a section
        /// the package does not contain.
        /// </summary>
        private Hashtable mIndex = new Hashtable();
        SerializedObjectManager mSerMgr = new SerializedObjectManager(null, false, false);
        BaseChildItemSerializer mChildSer = new BaseChildItemSerializer();

        protected static readonly ILog logSer = LogManager.GetLogger("Serialization");
    }
}
