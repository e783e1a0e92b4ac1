/*
 * Stores revisions as fixed-size rows in a data file and records each id with its row offset in an
 * index file, optionally mirroring those entries in an in-memory cache. Write appends the data
 * rows first and gets back the offset of the first row, then derives every index offset from it,
 * so the data must be written before the index. The other methods edit rows in place: restoring
 * negated parent ids, and setting the type or changeset field of matching rows.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Appends revisions to revisions.dat and their id and offset to revisions.idx.
    /// </summary>
    public static class RevisionWriter
    {
        public static void Write(
            List<RevisionInfo> revisions,
            IMemoryMappedStorageFile indexFile,
            IMemoryMappedStorageFile dataFile,
            ThreadSafeCache<int, long> revisionIndexCache)
        {
            long dataOffset = WriteRevisionData(revisions, dataFile);

            List<int> revIds = new List<int>(revisions.Count);
            foreach (RevisionInfo revision in revisions)
                revIds.Add((int)revision.Id);

            WriteRevisionIndexes(revIds, dataOffset, indexFile, revisionIndexCache);
        }

        /// <summary>
        /// Returns the offset of the first row written.
        /// </summary>
        internal static unsafe long WriteRevisionData(List<RevisionInfo> revisions, IMemoryMappedStorageFile dataFile)
        {
            List<RevisionRow> rows = new List<RevisionRow>(revisions.Count);

            foreach (RevisionInfo revision in revisions)
            {
                RevisionRow row = new RevisionRow();
                // Ids are narrowed to int to fit the 4-byte record fields.
                row.Id = (int)revision.Id;
                // Copies the 16 bytes of Guid.ToByteArray into the fixed buffer through the
                // address of its first element.
                ByteArrayCopier.Copy(revision.GUID.ToByteArray(), &row.Guid.FixedElementField);
                row.ItemId = (int)revision.ItemId;
                row.ParentId = (int)revision.ParentId;
                row.ChangesetId = (int)revision.Changeset;
                row.Type = (byte)revision.Type;
                row.Size = revision.Size;
                // A null, empty or invalid base64 hash is stored as 16 zero bytes.
                RevisionHash.CopyHashToPByte(revision.Hash, &row.Hash.FixedElementField);

                rows.Add(row);
            }

            return FixedRowFile<RevisionRow>.Write(rows, dataFile);
        }

        /// <summary>
        /// The revisions were written one after another from dataOffset on.
        /// </summary>
        internal static void WriteRevisionIndexes(
            List<int> revIds,
            long dataOffset,
            IMemoryMappedStorageFile indexFile,
            ThreadSafeCache<int, long> revisionIndexCache)
        {
            List<IdOffsetIndexRow> rows = new List<IdOffsetIndexRow>(revIds.Count);

            for (int i = 0; i < revIds.Count; i++)
                rows.Add(new IdOffsetIndexRow(revIds[i], dataOffset + (long)i * RevisionRow.StructSize));

            FixedRowFile<IdOffsetIndexRow>.Write(rows, indexFile);

            if (revisionIndexCache == null)
                return;

            // Capacity is reserved once for all rows before they are set one by one.
            revisionIndexCache.EnsureCapacityForAdding(rows.Count);
            foreach (IdOffsetIndexRow row in rows)
                revisionIndexCache.Set(row.Id, row.Offset);
        }

        /// <summary>
        /// A parent that was not replicated yet is stored negated; once it arrives it is turned
        /// back to its id.
        /// </summary>
        internal static unsafe void FixParentReferences(List<int> parentIds, IMemoryMappedStorageFile dataFile)
        {
            if (parentIds.Count == 0)
                return;

            HashSet<int> ids = new HashSet<int>(parentIds);

            long fileSize;
            byte* ptrFile = dataFile.AcquireEditPointer(out fileSize);
            try
            {
                // Starts after the file header and steps one row at a time, stopping before any
                // partial row at the end.
                for (long index = FileHeader.StructSize; index + RevisionRow.StructSize <= fileSize; index += RevisionRow.StructSize)
                {
                    RevisionRow* row = (RevisionRow*)(ptrFile + index);
                    // Skips rows with a negative id and parents of -1 or more, so only negated
                    // parents below -1 are candidates; -1, the value the empty row uses, is never
                    // flipped.
                    if (row->Id < 0 || row->ParentId >= -1)
                        continue;

                    // For example, ParentId -42 becomes 42 when 42 is in parentIds.
                    if (ids.Contains(-row->ParentId))
                        row->ParentId = -row->ParentId;
                }
            }
            finally
            {
                dataFile.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Returns the ids of the revisions changed.
        /// </summary>
        internal static List<int> UpdateType(
            IFindCondition<RevisionRow> condition, short type, IMemoryMappedStorageFile dataFile)
        {
            List<int> result = new List<int>();
            // The matching rows are read before the update, so the returned ids are those the
            // condition matched beforehand.
            foreach (RevisionRow row in FixedRowFile<RevisionRow>.Read(condition, dataFile))
                result.Add(row.Id);

            // The short type is narrowed to a byte to fit the one-byte Type field at offset 32.
            FixedRowFile<RevisionRow>.UpdateField(
                condition, RevisionRow.TypeFieldOffset, (byte)type, dataFile);

            return result;
        }

        internal static void UpdateChangeset(
            IFindCondition<RevisionRow> condition, int csetId, IMemoryMappedStorageFile dataFile)
        {
            FixedRowFile<RevisionRow>.UpdateField(
                condition, RevisionRow.ChangesetFieldOffset, csetId, dataFile);
        }
    }
}
