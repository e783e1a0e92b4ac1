/*
 * Computes a content hash for each directory revision of a checkin from its child entries and
 * stores it in that revision's Hash. Each directory's children are sorted by name and then
 * serialized into one pooled byte buffer. The buffer is hashed with an algorithm chosen by the
 * server's FIPS setting, and the digest is Base64-encoded. The ids mapper must already know every
 * child's file revision id, because it turns revision ids into item ids.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using Codice.CM.Common;

using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.Checkin
{
    internal static class CheckinDirHashCalculator
    {
        internal static void CalculateDirectoriesHash(
            Dictionary<RevisionInfo, List<ChildItem>> childrenByDirRev,
            CheckinIdsMapper idsMapper)
        {
            // With no directories, the method returns before it creates a hash algorithm or takes
            // a pooled buffer.
            if (childrenByDirRev.Count == 0)
            {
                return;
            }

            using (HashAlgorithm hashAlg = CryptoServices.GetHashAlgorithm(
                ServerConf.Get().IsFIPSCompliant()))
            {
                // One algorithm instance and one pooled buffer serve every directory. The finally
                // block hands the buffer back to the pool even if hashing throws.
                byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                    HASH_BUFFER_SIZE);
                try
                {
                    foreach (KeyValuePair<RevisionInfo, List<ChildItem>> entry in childrenByDirRev)
                    {
                        entry.Key.Hash = CalculateDirectoryHash(
                            entry.Value, buffer, hashAlg, idsMapper);
                    }
                }
                finally
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(buffer);
                }
            }
        }

        static string CalculateDirectoryHash(
            List<ChildItem> children,
            byte[] buffer,
            HashAlgorithm hashAlg,
            CheckinIdsMapper idsMapper)
        {
            // A directory with a null or empty child list gets an empty hash string, not the
            // digest of zero bytes.
            if (children == null || children.Count == 0)
            {
                return string.Empty;
            }

            // Sorting by name makes the hash independent of the order the children arrive in. The
            // caller's list is reordered in place.
            children.Sort(mSorter);

            // The offset restarts at zero for each directory, so the shared buffer is overwritten
            // from the start. Example: a child "a.txt" whose revision maps to item 42, with
            // protection 0, is written as "a.txt,42,0". The next child's name follows directly,
            // with no separator.
            int bufferOffset = 0;
            foreach (ChildItem child in children)
            {
                CopyStringToBuffer(child.Name, buffer, ref bufferOffset);
                buffer[bufferOffset++] = FIELD_SEPARATOR;

                CopyStringToBuffer(idsMapper.GetItemFromRev(child.FileRevisionId).ToString(),
                    buffer, ref bufferOffset);
                buffer[bufferOffset++] = FIELD_SEPARATOR;

                CopyStringToBuffer(child.ItemFSProtection.ToString(),
                    buffer, ref bufferOffset);
            }

            // Only the bytes written for this directory, from zero up to bufferOffset, are hashed.
            // Leftover bytes from an earlier, longer directory are ignored.
            byte[] data = hashAlg.ComputeHash(buffer, 0, bufferOffset);
            return Convert.ToBase64String(data);
        }

        static unsafe void CopyStringToBuffer(
            string data, byte[] buffer, ref int bufferOffset)
        {
            int len = data.Length;
            fixed (char* c = data)
            {
                char* ptr = c;
                for (int i = 0; i < len; ++i)
                {
                    // Each UTF-16 char is narrowed to its low byte by the cast.
                    buffer[bufferOffset++] = (byte)*ptr;
                    ++ptr;
                }
            }
        }

        const int HASH_BUFFER_SIZE = 5 * 1024 * 1024;
        const byte FIELD_SEPARATOR = (byte)',';
        static readonly ChildrenComparer mSorter = new ChildrenComparer();

        class ChildrenComparer : IComparer<ChildItem>
        {
            public int Compare(ChildItem x, ChildItem y)
            {
                return string.Compare(x.Name, y.Name);
            }
        }
    }
}
