/*
 * Stores 20-byte values under int keys through a paged KeyValueStorage kept in the given folder.
 * IdShaOperations defines how entries are serialized and which page each key goes to. Get, Set and
 * FlushCaches pass straight through, and GetAllMappings loads every page before returning the
 * storage's internal cache.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal class IntBytesStorage
    {
        internal int CacheCount { get { return mKeyValueStorage.CacheCount; } }

        internal IntBytesStorage(string folder)
        {
            mKeyValueStorage = new KeyValueStorage<int, byte[]>(
                folder,
                new IdShaOperations());
        }

        internal bool Get(int key, out byte[] value)
        {
            return mKeyValueStorage.Get(key, out value);
        }

        internal void Set(int key, byte[] value)
        {
            mKeyValueStorage.Set(key, value);
        }

        internal void FlushCaches()
        {
            mKeyValueStorage.FlushCaches();
        }

        internal Dictionary<int, byte[]> GetAllMappings()
        {
            mKeyValueStorage.LoadAll();

            return mKeyValueStorage.GetInternalCache();
        }

        class IdShaOperations : KeyValueStorage<int, byte[]>.ITypeOperations<int, byte[]>
        {
            public void Write(PlasticBinaryWriter writer, int key, byte[] value)
            {
                writer.WriteInt32(key);
                writer.WriteBytes(value);
            }

            public int Read(BinaryReader reader, out byte[] value)
            {
                int key = reader.ReadInt32();

                // Reads exactly SHA_SIZE bytes after the key, so values written by Set need to be
                // 20 bytes long for entries to line up.
                value = reader.ReadBytes(SHA_SIZE);

                return key;
            }

            public ushort GetPageNumber(int key)
            {
                // Int32.GetHashCode returns the value itself, so the page is the key's low 16
                // bits: key 70000 lands on page 4464.
                return (ushort)key.GetHashCode();
            }

            public IEqualityComparer<int> GetComparer()
            {
                return null;
            }

            const int SHA_SIZE = 20;
        }

        KeyValueStorage<int, byte[]> mKeyValueStorage;
    }
}
