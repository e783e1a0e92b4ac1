/*
 * Keeps directory child items in a temporary file on disk so they can be read back per directory
 * revision without holding them all in memory. Build creates the file and one shared stream,
 * writer and reader over it. WriteChildren writes blocks of children grouped by the revision of
 * their containing directory and records the stream position of each block in mOffsets. The
 * LoadChildren overloads and LoadAllChildren seek to those positions and deserialize. Close
 * releases the stream and deletes the file, so it must come after every read and write.
 */
using Codice.CM.Common;
using System.Collections.Generic;

using System;

using Codice.Utils;

using Codice.CM.Server.Serialization;
using Codice.CM.Common.Serialization;
using System.IO;
using System.Collections;

namespace Codice.CM.Server.Replication.Cloud
{
    internal class ChildrenItemsDiskCache
    {
        private ChildrenItemsDiskCache()
        {
        }

        /// <summary>
        /// Instances are created only through this factory, so the backing file and the reader and
        /// writer exist before any read or write.
        /// </summary>
        internal static ChildrenItemsDiskCache Build()
        {
            ChildrenItemsDiskCache result = new ChildrenItemsDiskCache();

            result.Initialize();

            return result;
        }

        /// <summary>
        /// Children are first grouped in memory by DirectoryRevisionId. Each group is then written
        /// as an Int32 count followed by its serialized items. A revision id may be written only
        /// once over the cache's life, because mOffsets.Add throws ArgumentException on a repeated
        /// key. Every element of the list must be a ChildItem, since the foreach casts each one.
        /// </summary>
        internal void WriteChildren(IList packageChildren)
        {
            Dictionary<long, List<ChildItem>> childrenByRevision = new Dictionary<long, List<ChildItem>>();

            foreach (ChildItem child in packageChildren)
            {
                List<ChildItem> children;

                if (!childrenByRevision.TryGetValue(child.DirectoryRevisionId, out children))
                {
                    children = new List<ChildItem>();
                    childrenByRevision[child.DirectoryRevisionId] = children;
                }

                children.Add(child);
            }

            foreach (long revId in childrenByRevision.Keys)
            {
                // The offset is taken before the count is written, so LoadChildren can seek here
                // and read the count first.
                mOffsets.Add(revId, mStream.Position);

                List<ChildItem> currentChildren = childrenByRevision[revId];

                mWriter.WriteInt32(currentChildren.Count);

                foreach (ChildItem item in currentChildren)
                    mSerializer.WriteChild(mWriter, item);
            }
        }

        /// <summary>
        /// A revision that was never written yields an empty list rather than an error.
        /// </summary>
        internal List<ChildItem> LoadChildren(long revId)
        {
            List<ChildItem> children = new List<ChildItem>();

            long offset;
            if (!mOffsets.TryGetValue(revId, out offset))
                return children;

            mStream.Position = offset;

            int childCount = mReader.ReadInt32();
            for (int index = 0; index < childCount; index ++)
            {
                ChildItem child = mSerializer.ReadChildAsChildItem(mReader);
                // The revision id is set from the key the block was stored under, so every
                // returned item carries its directory revision.
                child.DirectoryRevisionId = revId;

                children.Add(child);
            }

            return children;
        }

        internal List<ChildItem> LoadChildren(List<RevisionInfo> revs)
        {
            List<ChildItem> result = new List<ChildItem>();

            foreach (RevisionInfo rev in revs)
                result.AddRange(LoadChildren(rev.Id));

            return result;
        }

        /// <summary>
        /// Walks breadth-first from rootRevId, queuing each directory child's FileRevisionId and
        /// loading it as the next directory's contents. A revision without a stored block
        /// contributes nothing, which ends that branch. For example, if the root holds file a and
        /// directory d, and d holds file b, the result is the root's children a and d, followed by
        /// d's child b.
        /// </summary>
        internal List<ChildItem> LoadAllChildren(long rootRevId)
        {
            List<ChildItem> result = new List<ChildItem>();

            Queue<long> revsToProcess = new Queue<long>();

            revsToProcess.Enqueue(rootRevId);

            while (revsToProcess.Count > 0)
            {
                long revId = revsToProcess.Dequeue();

                List<ChildItem> children = LoadChildren(revId);
                result.AddRange(children);

                foreach (ChildItem child in children)
                {
                    if (child.IsDirectory)
                        revsToProcess.Enqueue(child.FileRevisionId);
                }
            }

            return result;
        }

        internal void Close()
        {
            mReader.Close();
            mWriter.Close();

            mStream.Close();

            if (System.IO.File.Exists(mFilePath))
                System.IO.File.Delete(mFilePath);
        }

        private void Initialize()
        {
            // The GUID file name keeps concurrent caches apart, and FileMode.CreateNew throws
            // instead of overwriting if the path already exists.
            mFilePath = System.IO.Path.Combine(
                Codice.Utils.TempPath.GetTempPath(),
                System.Guid.NewGuid().ToString());

            mStream = new System.IO.FileStream(mFilePath, FileMode.CreateNew);
            mWriter = new PlasticBinaryWriter(mStream);
            mReader = new PlasticBinaryReader(mStream);
        }

        PlasticBinaryWriter mWriter;
        PlasticBinaryReader mReader;

        FileStream mStream;
        string mFilePath;

        /// <summary>
        /// Maps each directory revision id to the stream position of its block of children.
        /// </summary>
        Dictionary<long, long> mOffsets = new Dictionary<long, long>();

        ChildItemSerializer mSerializer = new ChildItemSerializer();
    }
}
