/*
 * Keeps a two-way index between revision ids and SHA values. The index is built from two paged
 * stores, SHA bytes to id and id to SHA bytes, that are always written together. Initialize must
 * run before any save or lookup. Misses are remembered in two dictionaries so repeated lookups of
 * absent keys skip the page reads, and saves and flushes clear those entries.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    /// <summary>
    /// Creates a dual mapping between plastic changesets and git hashes.
    /// </summary>
    /// <remarks>
    /// This improves the performance for retrieving import operations,
    /// when we need to determine the Plastic Changeset ID for an external
    /// git revision, and viceversa.
    /// </remarks>
    internal class RevisionStorage
    {
        internal RevisionStorage(string folder)
        {
            mStoragePath = folder;
        }

        internal void Initialize()
        {
            mShaIdStorage = new BytesIdStorage(Path.Combine(mStoragePath, SHA_INDEX));
            mIdShaStorage = new IntBytesStorage(Path.Combine(mStoragePath, ID_INDEX));
        }

        /// <summary>
        /// Removing the id and SHA from the miss sets first lets the new mapping be found. A fresh
        /// byte array is used because it is stored as a key.
        /// </summary>
        internal void SaveRevisionMapping(long revId, string sha)
        {
            mMissingRevsIds.Remove(revId);
            mMissingShas.Remove(sha);

            byte[] shaBytes = ShaConverter.GetBytes(sha);
            mShaIdStorage.Set(shaBytes, (int)revId);
            mIdShaStorage.Set((int)revId, shaBytes);
        }

        internal string GetForeignRevision(long id)
        {
            if (mMissingRevsIds.ContainsKey(id))
                return null;

            byte[] shaBytes;
            if (!mIdShaStorage.Get((int)id, out shaBytes))
            {
                mMissingRevsIds.Add(id, null);
                return null;
            }

            return ShaConverter.GetSha(shaBytes);
        }

        internal long GetRevisionId(string sha)
        {
            if (mMissingShas.ContainsKey(sha))
                return -1;

            // The shared 20-byte buffer avoids an allocation per lookup. This works only because
            // Get does not keep the key, and it makes concurrent lookups on one instance share
            // that buffer.
            ShaConverter.GetBytes(sha, mConversionBuffer);

            int csetId;
            if (!mShaIdStorage.Get(mConversionBuffer, out csetId))
            {
                mMissingShas.Add(sha, null);
                return -1;
            }

            return csetId;
        }

        /// <summary>
        /// Does nothing before Initialize. Clearing the miss sets is needed because flushed entries
        /// will be read back from disk.
        /// </summary>
        internal void FlushCaches()
        {
            if (mShaIdStorage == null)
                return;

            mShaIdStorage.FlushCaches();
            mIdShaStorage.FlushCaches();
            mMissingRevsIds.Clear();
            mMissingShas.Clear();
        }

        internal bool NeedToFlushCaches()
        {
            if (mIdShaStorage == null)
                return false;

            // Only the id-to-SHA cache is checked, and it must exceed 2,000,000 entries.
            return mIdShaStorage.CacheCount > MAX_LOADED_MAPPINGS;
        }

        BytesIdStorage mShaIdStorage;
        IntBytesStorage mIdShaStorage;

        readonly string mStoragePath;

        byte[] mConversionBuffer = new byte[20];

        const string ID_INDEX = "id-index";
        const string SHA_INDEX = "sha-index";
        const int MAX_LOADED_MAPPINGS = 2000000;

        Dictionary<long, object> mMissingRevsIds = new Dictionary<long, object>();
        Dictionary<string, object> mMissingShas = new Dictionary<string, object>();

        const char EXPORT_SEPARATOR = ':';
    }
}
