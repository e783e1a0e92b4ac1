using System;
using System.Collections.Generic;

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
    internal class BytesIdStorage
    {
        internal BytesIdStorage(string folder)
        {
            mKeyValueStorage = new KeyValueStorage<byte[], int>(
                folder,
                new ShaIdOperations());
        }

        internal bool Get(byte[] key, out int value)
        {
            return mKeyValueStorage.Get(key, out value);
        }

        internal void Set(byte[] key, int value)
        {
            mKeyValueStorage.Set(key, value);
        }

        internal void FlushCaches()
        {
            mKeyValueStorage.FlushCaches();
        }

        class ShaIdOperations : KeyValueStorage<byte[], int>.ITypeOperations<byte[], int>
        {
            public void Write(
                Codice.CM.Common.Serialization.PlasticBinaryWriter writer,
                byte[] key,
                int value)
            {
                writer.WriteBytes(key);
                writer.WriteInt32(value);
            }

            public byte[] Read(System.IO.BinaryReader reader, out int value)
            {
                // Keys are always read as 20 bytes with no length prefix, so every key written
                // must be exactly 20 bytes or the page file desynchronises.
                byte[] key = reader.ReadBytes(20);
                value = reader.ReadInt32();
                return key;
            }

            /// <summary>
            /// The first two key bytes pick the page, little-endian: bytes 0x34, 0x12 give 0x1234 =
            /// 4660, later reduced modulo 5000 by the storage.
            /// </summary>
            public System.UInt16 GetPageNumber(byte[] key)
            {
                return (ushort)(key[0] + (key[1] << 8));
            }

            /// <summary>
            /// Arrays compare by reference by default, so without this comparer a freshly built key
            /// would never match a cached one.
            /// </summary>
            public IEqualityComparer<byte[]> GetComparer()
            {
                return new ByteArrayComparer();
            }
        }


        private class ByteArrayComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] left, byte[] right)
            {
                // Two nulls are equal; a single null never matches.
                if (left == null || right == null)
                    return left == right;
                if (left.Length != right.Length)
                    return false;
                for (int i = 0; i < left.Length; i++)
                    if (left[i] != right[i])
                        return false;
                return true;
            }

            public int GetHashCode(byte[] key)
            {
                return (int)MurmurHash2.Hash(key);
            }
        }

        /// <summary>
        /// Keyed by 20-byte SHA values, mapping each to an int id.
        /// </summary>
        KeyValueStorage<byte[], int> mKeyValueStorage;
    }
}
