/*
 * Appends name strings to a locked storage file and reports the byte position where each one
 * starts, so callers can keep that offset in place of the string. Every overload follows the same
 * pattern: acquire one append writer, write each name through WriteName, commit, and on any
 * exception roll the append back and rethrow. The HashSet overload also checks a bidirectional
 * name/offset cache, writes only names the cache lacks, and adds the new pairs to the cache once
 * the commit has succeeded.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Caches;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers.Names
{
    public static class NameWriter
    {
        /// <summary>
        /// Offsets come back in the same order as the input list. Duplicates in the list are
        /// written again and each copy gets its own offset. An empty list still acquires and
        /// commits the writer and returns an empty list.
        /// </summary>
        public static List<long> Write(
            List<string> names,
            LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForAppend();

            try
            {
                List<long> offsets = new List<long>(names.Count);

                foreach (string name in names)
                    offsets.Add(WriteName(name, writer));

                file.CommitForAppend(writer);

                return offsets;
            }
            catch
            {
                file.RollbackForAppend(writer);
                throw;
            }
        }

        /// <summary>
        /// Names already in the cache are neither written nor refreshed. Each new offset is cast to
        /// uint to fit the cache's value type, so later lookups use the same number that was
        /// written.
        /// </summary>
        public static void Write(
            HashSet<string> names,
            LockedStorageFile file,
            ThreadSafeBidirectionalCache<string, UInt32> namesCache)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForAppend();

            try
            {
                List<KeyValuePair<string, uint>> pending = new List<KeyValuePair<string, uint>>();

                foreach (string name in names)
                {
                    if (namesCache.ContainsDirectKey(name))
                        continue;

                    // The cache is updated only after the commit, so after a rollback it holds
                    // no offsets that were never committed.
                    pending.Add(new KeyValuePair<string, uint>(name, (uint)WriteName(name, writer)));
                }

                file.CommitForAppend(writer);

                foreach (KeyValuePair<string, uint> entry in pending)
                    namesCache.Set(entry.Key, entry.Value);
            }
            catch
            {
                file.RollbackForAppend(writer);
                throw;
            }
        }

        public static long Write(string name, LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForAppend();

            try
            {
                long offset = WriteName(name, writer);

                file.CommitForAppend(writer);

                return offset;
            }
            catch
            {
                file.RollbackForAppend(writer);
                throw;
            }
        }

        /// <summary>
        /// The offset is the writer position before the string is written, that is, where this
        /// record starts. NameReader.ReadName seeks to exactly this value to read the name back.
        /// </summary>
        static long WriteName(string name, PlasticBinaryWriter writer)
        {
            long offset = writer.Position;

            writer.WriteString(name);

            return offset;
        }
    }
}
