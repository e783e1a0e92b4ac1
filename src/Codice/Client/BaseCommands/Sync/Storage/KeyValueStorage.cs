/*
 * Persists key-value pairs in page files, one per page number, inside a folder, with a single
 * dictionary serving as the read cache. Key and value encoding, the page choice and key equality
 * all come from an ITypeOperations instance. Set writes to the cache and to a pending set.
 * FlushCaches appends the pending pairs to their page files grouped by page, then empties the
 * cache, so later reads reload pages from disk.
 */
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    /// <summary>
    /// Implements a very low memory storage that uses a small pages schema
    /// to store and retrieve keys and values.
    /// </summary>
    /// <remarks>
    /// When a key-value pair is written, it searches for the correct page file, and tries to load it.
    /// Once its there, a new key-value pair is appended on a binary file.
    /// When a key is requested, it searches for the correct page file, and loads it in memory,
    /// so that all other reads use memory values. A max loaded pages control is applied.
    /// </remarks>
    internal class KeyValueStorage<TKey, TValue>
    {
        /// <summary>
        /// Counts both loaded and newly set pairs, since Set also puts entries into the cache.
        /// </summary>
        internal int CacheCount
        {
            get
            {
                return mCache.Count;
            }
        }

        internal KeyValueStorage(
            string folder, ITypeOperations<TKey, TValue> operations)
        {
            mPersistentFolder = folder;

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            mOperations = operations;

            // A null comparer gives dictionaries with the default equality. For byte[] keys that
            // means reference equality, which is why the byte-array operations return their own
            // comparer.
            IEqualityComparer<TKey> comparer = mOperations.GetComparer();
            if (comparer != null)
                mCache = new Dictionary<TKey, TValue>(mOperations.GetComparer());
            else
                mCache = new Dictionary<TKey, TValue>();

            mEntriesToWrite = new Dictionary<TKey, TValue>(comparer);
        }

        /// <summary>
        /// Checks the cache first, then loads the key's whole page and tries again. A key on no
        /// page triggers a page read on every call, so callers may keep their own record of misses.
        /// </summary>
        internal bool Get(TKey key, out TValue value)
        {
            if (mCache.TryGetValue(key, out value))
                return true;

            LoadPage(key);
            return mCache.TryGetValue(key, out value);
        }

        /// <summary>
        /// Setting a key again before a flush keeps only the latest value for writing.
        /// </summary>
        internal void Set(TKey key, TValue value)
        {
            mCache[key] = value;
            mEntriesToWrite[key] = value;
        }

        /// <summary>
        /// Pending pairs must be written before the cache is cleared, or values that exist only in
        /// memory would be lost.
        /// </summary>
        internal void FlushCaches()
        {
            WriteNewEntries();
            mCache.Clear();
        }

        /// <summary>
        /// Treats every file in the folder as a page file.
        /// </summary>
        internal void LoadAll()
        {
            string[] files = Directory.GetFiles(mPersistentFolder);
            foreach (string filePath in files)
                LoadPageFile(filePath);
        }

        /// <summary>
        /// Returns the live dictionary, so changes made by the caller affect lookups.
        /// </summary>
        internal Dictionary<TKey, TValue> GetInternalCache()
        {
            return mCache;
        }

        /// <summary>
        /// Page 2321 maps to "&lt;folder&gt;&lt;separator&gt;2321".
        /// </summary>
        string GetPageFile(ushort key)
        {
            return mPersistentFolder + Path.DirectorySeparatorChar + key;
        }

        void LoadPage(TKey keyToLoad)
        {
            string pageFilePath = GetPageFile(GetPageNumber(keyToLoad));
            if (!File.Exists(pageFilePath))
                return;

            LoadPageFile(pageFilePath);
        }

        void LoadPageFile(string pageFile)
        {
            using (FileStream reader = StreamBuilder.BuildReadFileStream(pageFile))
            using (BinaryReader readerStream = new BinaryReader(reader))
            {
                // Pages are append-only, so a key written twice appears twice, and the later
                // record overwrites the earlier one in the cache.
                while (reader.Position != reader.Length)
                {
                    TValue val;
                    TKey key = mOperations.Read(readerStream, out val);

                    // Pending values are newer than anything on disk, so disk records for those
                    // keys are skipped.
                    if (mEntriesToWrite.ContainsKey(key))
                        continue;

                    mCache[key] = val;
                }
            }
        }

        /// <summary>
        /// Groups pending pairs by page so each page file is opened once per flush.
        /// </summary>
        void WriteNewEntries()
        {
            Dictionary<ushort, Dictionary<TKey, TValue>> entriesByPage =
                new Dictionary<ushort, Dictionary<TKey, TValue>>();

            foreach (KeyValuePair<TKey, TValue> entry in mEntriesToWrite)
            {
                ushort pagNum = GetPageNumber(entry.Key);

                Dictionary<TKey, TValue> keyValueEntries;
                if (!entriesByPage.TryGetValue(pagNum, out keyValueEntries))
                {
                    keyValueEntries = new Dictionary<TKey,TValue>();
                    entriesByPage.Add(pagNum, keyValueEntries);
                }

                keyValueEntries.Add(entry.Key, entry.Value);
            }

            foreach (KeyValuePair<ushort, Dictionary<TKey, TValue>> pageEntries in entriesByPage)
            {
                string pageFile = GetPageFile(pageEntries.Key);
                WriteNewEntries(pageFile, pageEntries.Value);
            }

            mEntriesToWrite.Clear();
        }

        void WriteNewEntries(
            string pageFile,
            Dictionary<TKey, TValue> entries)
        {
            using (FileStream writer = StreamBuilder.BuildWritingFileStream(
                pageFile, FileMode.Append))
            {
                PlasticBinaryWriter writerStream = new PlasticBinaryWriter(writer);

                // Appending requires the position to sit at the end of the existing records.
                writer.Position = writer.Length;

                foreach(KeyValuePair<TKey, TValue> entry in entries)
                    mOperations.Write(writerStream, entry.Key, entry.Value);

                writerStream.Close();
            }
        }

        /// <summary>
        /// Folds whatever page number the operations return into 0 to 4999. For example, 7321
        /// becomes page 2321.
        /// </summary>
        ushort GetPageNumber(TKey key)
        {
            return (ushort)(
                mOperations.GetPageNumber(key) % MAX_PAGES_NUMBER);
        }

        /// <summary>
        /// Supplies the binary encoding, a raw page number and an optional equality comparer for
        /// one key/value type pair. Read must consume exactly the bytes Write produced, because
        /// records are read back to back until the end of the file.
        /// </summary>
        internal interface ITypeOperations<T2, T3>
        {
            void Write(
                PlasticBinaryWriter writer,
                T2 key,
                T3 value);

            T2 Read(
                BinaryReader reader,
                out T3 value);

            ushort GetPageNumber(T2 key);

            IEqualityComparer<T2> GetComparer();
        }

        Dictionary<TKey, TValue> mEntriesToWrite;

        Dictionary<TKey, TValue> mCache;
        ITypeOperations<TKey, TValue> mOperations;
        string mPersistentFolder;

        const short MAX_PAGES_NUMBER = 5000;
    }
}
