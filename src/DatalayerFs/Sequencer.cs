/*
 * Sets up id counter files and hands out ids for a single server instance, keeping each counter in
 * memory after its first read. Sequencer.InitIdFile writes a counter's starting value, and Build
 * or BuildForMultiInstance picks between Sequences and MultiInstanceSequences. In Sequences one
 * lock guards every counter. Each request reads the stored value only when its key is not cached
 * yet, then returns the current value and writes the advanced one to both the dictionary and the
 * file. Changes made to a file by anything else after the first read are not seen.
 */
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;

namespace DatalayerFs
{
    public class Sequencer
    {
        /// <summary>
        /// Writes the value through the reset writer and commits. On failure the reset is rolled
        /// back and the exception rethrown.
        /// </summary>
        public static void InitIdFile(int id, LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForReset();

            try
            {
                writer.WriteInt32(id);
                file.CommitForReset(writer, false);
            }
            catch
            {
                file.RollbackForReset(writer);
                throw;
            }
        }

        internal static ISequences Build(StorageFiles storageFiles)
        {
            return new Sequences(storageFiles);
        }

        internal static ISequences BuildForMultiInstance(StorageFiles storageFiles)
        {
            return new MultiInstanceSequences(storageFiles);
        }
    }

    internal class Sequences : ISequences
    {
        const int NOT_INITIALIZED = -1;

        internal Sequences(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        public int GetNextRepositoriesObjectId()
        {
            return GetNextRepositoriesObjectIds(1);
        }

        public int GetNextRepositoriesObjectIds(int count)
        {
            LockedStorageFile idFile = mStorageFiles.GetRepositoriesObjectIdFile();

            // mRepositoriesObjId stays NOT_INITIALIZED until the first call loads it from the
            // file; after that the file is only written.
            lock (mLock)
            {
                if (mRepositoriesObjId == NOT_INITIALIZED)
                    mRepositoriesObjId = ReadId(idFile);

                int result = mRepositoriesObjId;

                mRepositoriesObjId += count;
                WriteId(mRepositoriesObjId, idFile);

                return result;
            }
        }

        public int GetNextRepositoryObjectId(
            uint orgId,
            RepId repId)
        {
            return GetNextRepositoryObjectIds(orgId, repId, 1);
        }

        public int GetNextRepositoryObjectIds(
            uint orgId, RepId repId, int count)
        {
            LockedStorageFile idFile = mStorageFiles.GetRepositoryObjectIdFile(orgId, repId);

            lock (mLock)
            {
                return UpdateStoredId(orgId, repId, count, mRepositoryObjIds, idFile);
            }
        }

        /// <summary>
        /// Advances only the cached value and leaves the file behind;
        /// MakePersistentRepositoryObjectIdAfterBulkOperation writes it out. This shares
        /// mRepositoryObjIds with GetNextRepositoryObjectIds, so a normal allocation in between
        /// also stores the bulk progress. Example: with 300 cached, three bulk calls return 300,
        /// 301 and 302, the cache holds 303 and the file keeps 300 until persisted.
        /// </summary>
        public int GetNextRepositoryObjectIdForBulkOperation(
            uint orgId,
            RepId repId)
        {
            OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);

            lock (mLock)
            {
                int repObjId;

                if (!mRepositoryObjIds.TryGetValue(key, out repObjId))
                {
                    repObjId = ReadId(mStorageFiles.GetRepositoryObjectIdFile(orgId, repId));
                    mRepositoryObjIds.Add(key, repObjId);
                }

                mRepositoryObjIds[key] = repObjId + 1;

                return repObjId;
            }
        }

        /// <summary>
        /// With no cached value for the key, this instance has handed out no object id for it, so
        /// there is nothing to write.
        /// </summary>
        public void MakePersistentRepositoryObjectIdAfterBulkOperation(
            uint orgId,
            RepId repId)
        {
            OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId,repId);

            lock (mLock)
            {
                if (!mRepositoryObjIds.ContainsKey(key))
                    return;

                WriteId(mRepositoryObjIds[key], mStorageFiles.GetRepositoryObjectIdFile(orgId, repId));
            }
        }

        public int GetNextRepositoryAclId(uint orgId, RepId repId)
        {
            return GetNextRepositoryAclIds(orgId, repId, 1);
        }

        public int GetNextRepositoryAclIds(
            uint orgId, RepId repId, int count)
        {
            LockedStorageFile idFile = mStorageFiles.GetRepositoryAclIdFile(orgId, repId);

            lock (mLock)
            {
                return UpdateStoredId(orgId, repId, count, mRepositoryAclIds, idFile);
            }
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

            lock (mLock)
            {
                return UpdateStoredId(orgId, repId, count, mChangesetIds, idFile);
            }
        }

        public void NotifyLastUsedChangesetId(
            uint orgId, RepId repId, int csetId)
        {
            OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);

            lock (mLock)
            {
                int cachedId;

                // Keeps the sequence from going backwards: a cached next id above csetId stays.
                // With nothing cached, the stored value is read and cached first.
                if (!mChangesetIds.TryGetValue(key, out cachedId))
                {
                    cachedId = ReadId(mStorageFiles.GetRepositoryChangesetIdFile(orgId, repId));
                    mChangesetIds.Add(key, cachedId);
                }

                // Example: cached 50 and csetId 45 returns at once, while cached 45 and csetId 45
                // stores 46 in both cache and file.
                if (cachedId > csetId)
                    return;

                mChangesetIds[key] = csetId + 1;
                WriteId(csetId + 1, mStorageFiles.GetRepositoryChangesetIdFile(orgId, repId));
            }
        }

        /// <summary>
        /// Runs downward: a cached 7 returns 7 and stores 6, so each call gives a lower id than the
        /// last.
        /// </summary>
        public int GetNextShelveId(uint orgId, RepId repId)
        {
            OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);

            LockedStorageFile idFile =
                mStorageFiles.GetRepositoryShelveIdFile(orgId, repId);

            lock (mLock)
            {
                int cacheId;

                if (!mShelveIds.TryGetValue(key, out cacheId))
                {
                    cacheId = ReadId(idFile);
                    mShelveIds.Add(key, cacheId);
                }

                int next = cacheId - 1;

                mShelveIds[key] = next;
                WriteId(next, idFile);

                return cacheId;
            }
        }

        /// <summary>
        /// Returns the value before the advance, so the caller owns ids from id to id + count - 1.
        /// Example: a file holding 120 and count 3 returns 120 and stores 123 in the cache and the
        /// file; the next call returns 123 without reading the file. Callers hold mLock.
        /// </summary>
        static int UpdateStoredId(
            uint orgId,
            RepId repId,
            int count,
            Dictionary<OrgIdAndRepIdCacheKey, int> idCache,
            LockedStorageFile idFile)
        {
            OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);

            int id;

            if (!idCache.TryGetValue(key, out id))
            {
                id = ReadId(idFile);
                idCache.Add(key, id);
            }

            int next = id + count;

            idCache[key] = next;
            WriteId(next, idFile);

            return id;
        }

        /// <summary>
        /// Reads the Int32 where the acquired reader starts. The length returned through the out
        /// parameter is ignored.
        /// </summary>
        static int ReadId(LockedStorageFile file)
        {
            long unused;

            PlasticBinaryReader reader = file.AcquireBinaryReader(out unused);

            try
            {
                return reader.ReadInt32();
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Overwrites the four-byte value at offset 10 in place through the fixed-length edit
        /// writer, which is released even when the write throws.
        /// </summary>
        static void WriteId(int id, LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForEditFixedLengthFields();

            try
            {
                writer.Seek(10, SeekOrigin.Begin);
                writer.WriteInt32(id);
            }
            finally
            {
                file.ReleaseBinaryWriterForEditFixedLengthFields(writer);
            }
        }

        StorageFiles mStorageFiles;

        int mRepositoriesObjId = NOT_INITIALIZED;

        Dictionary<OrgIdAndRepIdCacheKey, int> mRepositoryObjIds =
            new Dictionary<OrgIdAndRepIdCacheKey, int>(new OrgIdAndRepIdCacheKeyEqualityComparer());

        Dictionary<OrgIdAndRepIdCacheKey, int> mRepositoryAclIds =
            new Dictionary<OrgIdAndRepIdCacheKey, int>(new OrgIdAndRepIdCacheKeyEqualityComparer());

        Dictionary<OrgIdAndRepIdCacheKey, int> mChangesetIds =
            new Dictionary<OrgIdAndRepIdCacheKey, int>(new OrgIdAndRepIdCacheKeyEqualityComparer());

        /// <summary>
        /// Each counter kind has its own dictionary, all keyed by organization and repository and
        /// all guarded by mLock.
        /// </summary>
        Dictionary<OrgIdAndRepIdCacheKey, int> mShelveIds =
            new Dictionary<OrgIdAndRepIdCacheKey, int>(new OrgIdAndRepIdCacheKeyEqualityComparer());

        object mLock = new object();
    }
}
