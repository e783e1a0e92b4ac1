/*
 * Hands out ids from counters kept in storage files, reading the stored value and writing back the
 * advanced value on every request, with no in-memory copy of the counter. Read fetches the Int32
 * at offset 10 through the writer's stream. Increment writes back that value plus count and
 * returns the old value, so the caller owns the range up to one less than the new value.
 * Repository object ids are served differently: IdsBuffer reserves them from the file in blocks of
 * 100 and hands them out from memory.
 */
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

namespace DatalayerFs
{
    internal class MultiInstanceSequences : ISequences
    {
        internal MultiInstanceSequences(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
            mObjectIdsBuffer = new IdsBuffer(storageFiles);
        }

        public int GetNextRepositoriesObjectId()
        {
            return GetNextRepositoriesObjectIds(1);
        }

        public int GetNextRepositoriesObjectIds(int count)
        {
            LockedStorageFile idFile = mStorageFiles.GetRepositoriesObjectIdFile();

            return Increment(idFile, count);
        }

        public int GetNextRepositoryObjectId(
            uint orgId,
            RepId repId)
        {
            return mObjectIdsBuffer.GetNextId(orgId, repId);
        }

        /// <summary>
        /// Goes straight to the file and bypasses mObjectIdsBuffer. The stored value already lies
        /// past every block the buffer has reserved, so the range returned here does not overlap
        /// ids the buffer still holds.
        /// </summary>
        public int GetNextRepositoryObjectIds(
            uint orgId, RepId repId, int count)
        {
            LockedStorageFile idFile = mStorageFiles.GetRepositoryObjectIdFile(orgId, repId);

            return Increment(idFile, count);
        }

        public int GetNextRepositoryObjectIdForBulkOperation(
            uint orgId,
            RepId repId)
        {
            return mObjectIdsBuffer.GetNextId(orgId, repId);
        }

        /// <summary>
        /// Left empty because the stored value is already past every id handed out by
        /// GetNextRepositoryObjectIdForBulkOperation; LoadIds advances the file as it reserves each
        /// block.
        /// </summary>
        public void MakePersistentRepositoryObjectIdAfterBulkOperation(
            uint orgId,
            RepId repId)
        {
        }

        public int GetNextRepositoryAclId(uint orgId, RepId repId)
        {
            return GetNextRepositoryAclIds(orgId, repId, 1);
        }

        public int GetNextRepositoryAclIds(
            uint orgId, RepId repId, int count)
        {
            LockedStorageFile idFile = mStorageFiles.GetRepositoryAclIdFile(orgId, repId);

            return Increment(idFile, count);
        }

        public int GetNextChangesetId(uint orgId, RepId repId)
        {
            return GetNextChangesetIds(orgId, repId, 1);
        }

        public int GetNextChangesetIds(
            uint orgId, RepId repId, int count)
        {
            LockedStorageFile idFile =
                mStorageFiles.GetRepositoryChangesetIdFile(orgId, repId);

            return Increment(idFile, count);
        }

        public void NotifyLastUsedChangesetId(
            uint orgId, RepId repId, int csetId)
        {
            LockedStorageFile idFile =
                mStorageFiles.GetRepositoryChangesetIdFile(orgId, repId);

            Codice.CM.Common.Serialization.PlasticBinaryWriter writer =
                idFile.AcquireBinaryWriterForEditFixedLengthFields();

            try
            {
                // Example: stored 40 and csetId 45 writes 46, stored 45 also writes 46, and stored
                // 50 leaves the file alone.
                int readId = Read(writer.GetInnerStream());

                if (readId > csetId)
                    return;

                writer.Seek(10, SeekOrigin.Begin);
                writer.WriteInt32(csetId + 1);
            }
            finally
            {
                idFile.ReleaseBinaryWriterForEditFixedLengthFields(writer);
            }
        }

        public int GetNextShelveId(uint orgId, RepId repId)
        {
            LockedStorageFile idFile =
                mStorageFiles.GetRepositoryShelveIdFile(orgId, repId);

            // A count of -1 makes this counter run downward: a stored 10 returns 10 and leaves 9.
            return Increment(idFile, -1);
        }

        /// <summary>
        /// Reads and rewrites the counter through one writer taken for fixed-length edits, released
        /// in finally even when the read or write throws. Example: stored 200 and count 5 returns
        /// 200 and stores 205, giving the caller ids 200 to 204.
        /// </summary>
        static int Increment(LockedStorageFile file, int count)
        {
            Codice.CM.Common.Serialization.PlasticBinaryWriter writer =
                file.AcquireBinaryWriterForEditFixedLengthFields();

            try
            {
                int readId = Read(writer.GetInnerStream());

                writer.Seek(10, SeekOrigin.Begin);
                writer.WriteInt32(readId + count);

                return readId;
            }
            finally
            {
                file.ReleaseBinaryWriterForEditFixedLengthFields(writer);
            }
        }

        static int Read(Stream stream)
        {
            Codice.CM.Common.Serialization.PlasticBinaryReader reader =
                new Codice.CM.Common.Serialization.PlasticBinaryReader(stream);

            try
            {
                // Callers seek the writer back to this same offset after the read, so the new
                // value overwrites the one just read.
                reader.Seek(10, SeekOrigin.Begin);
                return reader.ReadInt32();
            }
            finally
            {
                reader.Close(true);
            }
        }

        class IdsBuffer
        {
            const int BUFFER_SIZE = 100;

            internal IdsBuffer(StorageFiles storageFiles)
            {
                mStorageFiles = storageFiles;
            }

            /// <summary>
            /// The outer lock guards only finding or creating the per-key buffer, including its
            /// first block load. Handing out and refilling ids happens under that buffer's own
            /// lock, so different keys do not wait on each other. Example: a file holding 500 gives
            /// CurrentValue 500 and LastValue 599 and stores 600. Calls return 500 to 598 from
            /// memory, and the call that finds 599 returns it and reserves 600 to 699.
            /// </summary>
            internal int GetNextId(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);

                IdBuffer idBuffer;

                lock (mLock)
                {
                    if (!mBuffers.TryGetValue(key, out idBuffer))
                    {
                        idBuffer = new IdBuffer();
                        LoadIds(orgId, repId, idBuffer);
                        mBuffers.Add(key, idBuffer);
                    }
                }

                lock (idBuffer.mLock)
                {
                    if (idBuffer.CurrentValue < idBuffer.LastValue)
                        return idBuffer.CurrentValue++;

                    int result = idBuffer.CurrentValue;

                    LoadIds(orgId, repId, idBuffer);

                    return result;
                }
            }

            void LoadIds(uint orgId, RepId repId, IdBuffer buffer)
            {
                buffer.CurrentValue = MultiInstanceSequences.Increment(
                    mStorageFiles.GetRepositoryObjectIdFile(orgId, repId),
                    BUFFER_SIZE);

                // LastValue is the final id of the block, not one past it, which is why GetNextId
                // hands it out before reloading.
                buffer.LastValue = buffer.CurrentValue + BUFFER_SIZE - 1;
            }

            class IdBuffer
            {
                internal int CurrentValue;
                internal int LastValue;
                internal object mLock = new object();
            }

            object mLock = new object();
            StorageFiles mStorageFiles;

            Dictionary<OrgIdAndRepIdCacheKey, IdBuffer> mBuffers =
                new Dictionary<OrgIdAndRepIdCacheKey, IdBuffer>(new OrgIdAndRepIdCacheKeyEqualityComparer());
        }

        StorageFiles mStorageFiles;
        IdsBuffer mObjectIdsBuffer;
    }
}
