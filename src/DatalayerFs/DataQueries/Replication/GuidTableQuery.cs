/*
 * Builds id-to-GUID and GUID-to-id maps by scanning fixed-size rows in memory-mapped repository
 * tables. Each row is read at offset 10 plus a multiple of the table's row size, and its leading
 * bytes are reinterpreted as an IdGuidRow. Rows whose Id is -1 are skipped. A filter chooses which
 * rows enter the result and removes each key it matches, so a scan can stop, and later tables are
 * skipped, once everything requested has been found. ReadObjectsTable searches the object tables
 * in a fixed order, ending with the references table.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

using DatalayerFs.Serializers;
using DatalayerFs.Transactions;

namespace DatalayerFs.DataQueries.Replication
{
    /// <summary>
    /// A filter hands back one reused instance of this pair, so its Key and Value must be consumed
    /// before the next Matches call.
    /// </summary>
    internal class TablePair<K, V>
    {
        internal K Key;
        internal V Value;
    } 

    /// <summary>
    /// IsEmpty is true once there is nothing left to look for, which lets readers stop early.
    /// Matches reports whether a row belongs in the result and, if so, returns its key/value pair.
    /// </summary>
    internal interface ITableFilter<K, V>
    {
        bool IsEmpty { get; }

        bool Matches(ref IdGuidRow idguid, out TablePair<K, V> pair);
    }

    internal static class GuidTableQuery
    {
        /// <summary>
        /// Passing a null list means no filtering, so every GUID in every table is mapped.
        /// </summary>
        internal static Dictionary<Guid, long> GetGuidTableIndexedByGuid(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            return GetGuidTableIndexedByGuid(
                orgId, repId, null, storageFiles);
        }

        internal static Dictionary<Guid, long> GetGuidTableIndexedByGuid(
            uint orgId, RepId repId, 
            List<Guid> guids, StorageFiles storageFiles)
        {
            TableFilterByGuid filter = new TableFilterByGuid(guids);
            return ReadObjectsTable<Guid, long>(orgId, repId, filter, storageFiles);
        }

        /// <summary>
        /// ids must not be null, because the filter enumerates it. Tables are searched only until
        /// all requested ids are found.
        /// </summary>
        internal static Dictionary<long, Guid> GetGuidTableIndexedById(
            uint orgId, RepId repId, 
            List<long> ids, StorageFiles storageFiles)
        {
            TableFilterById filter = new TableFilterById(ids);
            return ReadObjectsTable<long, Guid>(orgId, repId, filter, storageFiles);
        }

        /// <summary>
        /// Searches the committed items table first, then the transaction's item file when an
        /// explicit transaction is open on this repository. Matched ids are removed from the
        /// filter, so the second scan only adds ids the first one missed, and Dictionary.Add does
        /// not see the same key twice. The result is returned early when there is no such
        /// transaction or file.
        /// </summary>
        internal static Dictionary<long, Guid> GetItemGuidsIndexedById(
            uint orgId, RepId repId, 
            long[] itemIds, 
            StorageFiles storageFiles,
            ExplicitTransactions transactions)
        {
            TableFilterById filter = new TableFilterById(itemIds);
            Dictionary<long, Guid> result = new Dictionary<long, Guid>();

            IMemoryMappedStorageFile itemsFile =
                storageFiles.GetRepositoryItemsFile(orgId, repId);

            ReadTable(result, filter, 33, itemsFile);

            if (!transactions.IsExplicitTransactionOnRep(repId))
                return result;

            IMemoryMappedStorageFile transItemsFile = transactions.Files.
                GetTransactedFile(TransactionFiles.ObjectType.Item);
            if (transItemsFile == null)
                return result;

            ReadTable(result, filter, 33, transItemsFile);

            return result;    
        }

        /// <summary>
        /// Searches only the revisions table and ignores any open transaction. Ids not found there
        /// are simply absent from the result.
        /// </summary>
        internal static Dictionary<long, Guid> GetRevisionGuidsIndexedById(
            uint orgId, RepId repId, 
            long[] revIds, 
            StorageFiles storageFiles)
        {
            TableFilterById filter = new TableFilterById(revIds);
            Dictionary<long, Guid> result = new Dictionary<long, Guid>();

            IMemoryMappedStorageFile revisionsFile =
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId);

            ReadTable(result, filter, RevisionRow.StructSize, revisionsFile);

            return result;
        }

        /// <summary>
        /// Tables are scanned in the order items, revisions, changesets, branches, labels, links,
        /// link realizations, attributes, attribute realizations, reviews, review comments, move
        /// realizations and then references. The search stops as soon as the filter is empty. The
        /// literal row sizes are the per-table record lengths each scan steps by. With no filter,
        /// all tables are scanned.
        /// </summary>
        static Dictionary<Key, Value> ReadObjectsTable<Key, Value>(
            uint orgId, RepId repId, 
            ITableFilter<Key, Value> filter, StorageFiles storageFiles)
        {
            Dictionary<Key, Value> result = new Dictionary<Key, Value>();

            IMemoryMappedStorageFile file =
                storageFiles.GetRepositoryItemsFile(orgId, repId);
            ReadTable(result, filter, 33, file);
            if (filter.IsEmpty)
                return result;

            file = storageFiles.GetRepositoryRevisionsDataFile(orgId, repId);
            ReadTable(result, filter, RevisionRow.StructSize, file);
            if (filter.IsEmpty)
                return result;

            file = storageFiles.GetRepositoryChangesetsFile(orgId, repId);
            ReadTable(result, filter, 53, file);
            if (filter.IsEmpty)
                return result;

            file = storageFiles.GetRepositoryBranchesFile(orgId, repId);
            ReadTable(result, filter, 52, file);
            if (filter.IsEmpty)
                return result;

            file = storageFiles.GetRepositoryLabelsFile(orgId, repId);
            ReadTable(result, filter, 48, file);
            if (filter.IsEmpty)
                return result;

            file = storageFiles.GetRepositoryLinksFile(orgId, repId);
            ReadTable(result, filter, 44, file);
            if (filter.IsEmpty)
                return result;

            file = storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId);
            ReadTable(result, filter, 44, file);
            if (filter.IsEmpty)
                return result;

            file = storageFiles.GetRepositoryAttributesFile(orgId, repId);
            ReadTable(result, filter, 44, file);
            if (filter.IsEmpty)
                return result;

            file = storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId);
            ReadTable(result, filter, 52, file);
            if (filter.IsEmpty)
                return result;

            file = storageFiles.GetRepositoryReviewsFile(orgId, repId);
            ReadTable(result, filter, 56, file);
            if (filter.IsEmpty)
                return result;

            file = storageFiles.GetRepositoryReviewCommentsFile(orgId, repId);
            ReadTable(result, filter, 61, file);
            if (filter.IsEmpty)
                return result;

            MoveRealizationReader.ReadGuidTable<Key, Value>(
                result, filter, storageFiles.GetRepositoryMoveRealizationsFile(orgId, repId));
            if (filter.IsEmpty)
                return result;

            file = storageFiles.GetRepositoryReferencesFile(orgId, repId);
            ReadReferences(result, filter, file);

            return result;
        }

        /// <summary>
        /// Rows start after a 10-byte prefix. With a structSize of 33 the rows are read at offsets
        /// 10, 43, 76 and so on, until the file length is reached. The read pointer is released in
        /// finally even if a filter or Add throws. The scan returns early once the filter has
        /// nothing left to find.
        /// </summary>
        static unsafe void ReadTable<Key, Value>(
            Dictionary<Key, Value> result, 
            ITableFilter<Key, Value> filter, int structSize, 
            IMemoryMappedStorageFile storageFile)
        {
            long length;
            byte* pBuffer = storageFile.AcquireReadPointer(out length);
            try
            {
                TablePair<Key, Value> pair;

                for (long curOffset = 10;
                    curOffset < length; curOffset += structSize)
                {
                    IdGuidRow row = *((IdGuidRow*)(pBuffer + curOffset));
                    if (row.Id == -1)
                        continue;

                    if (!filter.Matches(ref row, out pair))
                        continue;

                    result.Add(pair.Key, pair.Value);
                    if (filter.IsEmpty)
                        return;
                }    
            }
            finally
            {
                storageFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Each references row is read twice at the same offset: as a ReferenceRow to skip fixed
        /// entries, and as an IdGuidRow for the id and GUID. This scan does not stop early when the
        /// filter empties.
        /// </summary>
        static unsafe void ReadReferences<Key, Value>(
            Dictionary<Key, Value> result, 
            ITableFilter<Key, Value> filter, 
            IMemoryMappedStorageFile storageFile)
        {
            bool valueIsLong = typeof(Value) == typeof(long);

            long length;
            byte* pBuffer = storageFile.AcquireReadPointer(out length);
            try
            {
                TablePair<Key, Value> pair;
                for (long curOffset = 10;
                    curOffset < length;
                    curOffset += ReferenceRow.StructSize)
                {
                    ReferenceRow row = *((ReferenceRow*)(pBuffer + curOffset));

                    if (row.IsFixed)
                        continue;

                    IdGuidRow idGuid = *((IdGuidRow*)(pBuffer + curOffset));

                    if (idGuid.Id == -1)
                        continue;

                    // For GUID-to-id lookups (Value is long), the returned id is negated. A stored
                    // reference id of 5 is therefore reported as -5.
                    if (valueIsLong)
                        idGuid.Id = -idGuid.Id;

                    if (!filter.Matches(ref idGuid, out pair))
                        continue;

                    result.Add(pair.Key, pair.Value);
                }
            }
            finally
            {
                storageFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// A null list leaves mGuids null. Then every row matches and IsEmpty never becomes true.
        /// Otherwise IsEmpty turns true only after every listed GUID has been found.
        /// </summary>
        class TableFilterByGuid : ITableFilter<Guid, long>
        {
            internal TableFilterByGuid(List<Guid> guids)
            {
                if (guids == null)
                    return;

                mGuids = new HashSet<Guid>();
                foreach (Guid guid in guids)
                    mGuids.Add(guid);
            }

            bool ITableFilter<Guid, long>.IsEmpty
            {
                get { return mGuids != null && mGuids.Count == 0; }
            }

            /// <summary>
            /// A matched GUID is removed from the set, so a later row with the same GUID no longer
            /// matches and only the first one found is returned.
            /// </summary>
            bool ITableFilter<Guid, long>.Matches(
                ref IdGuidRow idguid, out TablePair<Guid, long> pair)
            {
                Guid guid = IdGuidRow.GetGuid(ref idguid);
                if (mGuids == null)
                {
                    pair = GetPair(guid, idguid.Id);
                    return true;
                }

                if (!mGuids.Contains(guid))
                {
                    pair = null;
                    return false;
                }
                pair = GetPair(guid, idguid.Id);
                mGuids.Remove(guid);
                return true;
            }

            /// <summary>
            /// Overwrites and returns the single shared pair, so no allocation happens per row.
            /// </summary>
            TablePair<Guid, long> GetPair(Guid guid, long id)
            {
                mPair.Key = guid;
                mPair.Value = id;
                return mPair;
            }

            TablePair<Guid, long> mPair = new TablePair<Guid, long>();
            HashSet<Guid> mGuids;
        }

        /// <summary>
        /// Same contract as the GUID filter, keyed by id. There is no match-all mode here, and a
        /// null list cannot be passed.
        /// </summary>
        class TableFilterById : ITableFilter<long, Guid>
        {
            internal TableFilterById(IList<long> ids)
            {
                foreach (long id in ids)
                    mIds.Add(id);
            }

            bool ITableFilter<long, Guid>.IsEmpty
            {
                get { return mIds.Count == 0; }
            }

            /// <summary>
            /// Only the first row found for each id is returned, because the id is removed from the
            /// set once it matches.
            /// </summary>
            bool ITableFilter<long, Guid>.Matches(
                ref IdGuidRow idguid, out TablePair<long, Guid> pair)
            {
                if (!mIds.Contains(idguid.Id))
                {
                    pair = null;
                    return false;
                }

                pair = GetPair(idguid.Id, 
                    IdGuidRow.GetGuid(ref idguid));
                mIds.Remove(idguid.Id);
                return true;
            }

            TablePair<long, Guid> GetPair(long id, Guid guid)
            {
                mPair.Key = id;
                mPair.Value = guid;
                return mPair;
            }

            TablePair<long, Guid> mPair = new TablePair<long, Guid>();
            HashSet<long> mIds = new HashSet<long>();
        }
    }
}
