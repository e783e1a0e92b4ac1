/*
 * Answers replication queries for one repository of one organization. It reads that repository's
 * replication log, log mapping and replication sources files through StorageFiles and turns the
 * rows into ReplicationSourceInfo and ReplicationLogEntryInfo objects. Lookups by object or
 * changeset id go through the mapping file: IdOffsetIndexReader turns the ids into offsets, then
 * ReplicationLogReader reads the log rows at those offsets. GetIndexedReplicationSourcesFromLogs
 * is the shared step that collects the distinct source ids of a batch of logs, reads those sources
 * in one query and keys them by id. BuildReplicationSource maps an empty row to null; single
 * lookups return that null, and FindReplicationSources drops it.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.FindConditions;

namespace DatalayerFs.DataQueries
{
    internal static class ReplicationSourceQuery
    {
        /// <summary>
        /// Returns one entry per id in objIds, in the same order, holding that object's replication
        /// source or null.
        /// </summary>
        internal static List<ReplicationSourceInfo> GetReplicationSourcesForObjects(
            uint orgId,
            RepId repId,
            List<int> objIds,
            StorageFiles storageFiles)
        {
            // The mapping file gives, for each requested object id, an index row whose offset
            // points into the replication log file; ReadFromOffsets then reads the log rows at
            // those offsets.
            IdOffsetIndexRow[] indexes = IdOffsetIndexReader.ReadIndexes(
                objIds,
                storageFiles.GetRepositoryReplicationLogMappingFile(orgId, repId));

            List<ReplicationLogRow> replicationLogs = ReplicationLogReader.ReadFromOffsets(
                indexes,
                storageFiles.GetRepositoryReplicationLogFile(orgId, repId));

            Dictionary<int, ReplicationSourceInfo> replicationSources =
                GetIndexedReplicationSourcesFromLogs(orgId, repId, replicationLogs, storageFiles);

            List<ReplicationSourceInfo> results =
                new List<ReplicationSourceInfo>(objIds.Count);

            // Indexing replicationLogs by i relies on ReadFromOffsets yielding one row per
            // requested id in request order. A source id with no built source adds null, which
            // keeps results aligned with objIds: ids 7 and 9, with a source found only for 9, give
            // [null, source].
            for (int i = 0; i < objIds.Count; ++i)
            {
                ReplicationSourceInfo source;
                if (!replicationSources.TryGetValue(
                        replicationLogs[i].ReplicationSourceId,
                        out source))
                {
                    results.Add(null);
                    continue;
                }

                results.Add(source);
            }

            return results;
        }

        /// <summary>
        /// Looks up a source by its GUID. Returns null when the row from ReadFirst is empty,
        /// because BuildReplicationSource checks for that.
        /// </summary>
        internal static ReplicationSourceInfo GetReplicationSourceInfo(
            uint orgId,
            RepId repId,
            Guid sourceGuid,
            StorageFiles storageFiles)
        {
            ReplicationSourceRow source = ReplicationSourceReader.ReadFirst(
                new FindByReplicationSourceGuid(sourceGuid),
                storageFiles.GetRepositoryReplicationSourcesFile(orgId, repId));

            return BuildReplicationSource(ref source);
        }

        /// <summary>
        /// Same lookup, keyed on the server and repository name pair instead of the GUID. Only the
        /// first matching row is used.
        /// </summary>
        internal static ReplicationSourceInfo GetReplicationSourceInfo(
            uint orgId,
            RepId repId,
            string server,
            string repositoryName,
            StorageFiles storageFiles)
        {
            ReplicationSourceRow source = ReplicationSourceReader.ReadFirst(
                new FindByReplicationSourceRepositoryAndServer(server, repositoryName),
                storageFiles.GetRepositoryReplicationSourcesFile(orgId, repId));

            return BuildReplicationSource(ref source);
        }

        /// <summary>
        /// Collects distinct, non-empty server names in the order they first appear in the sources
        /// file.
        /// </summary>
        internal static List<string> GetReplicationSourceServerNames(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            List<ReplicationSourceRow> sources = ReplicationSourceReader.ReadAll(
                storageFiles.GetRepositoryReplicationSourcesFile(orgId, repId));

            List<string> results = new List<string>();

            foreach (ReplicationSourceRow source in sources)
            {
                if (String.IsNullOrEmpty(source.Server))
                    continue;

                // List.Contains uses ordinal, case-sensitive string equality and scans the whole
                // list. Names that differ only in case are both kept, and the cost grows with the
                // square of the number of distinct servers.
                if (results.Contains(source.Server))
                    continue;

                results.Add(source.Server);
            }

            return results;
        }

        /// <summary>
        /// Turns the generic condition into a find condition over log rows, reads the matching
        /// logs, then resolves each log's source and owner.
        /// </summary>
        internal static List<ReplicationLogEntryInfo> FindReplicationLogs(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // The builder calls the lambda for each predicate. The lambda captures orgId, repId
            // and storageFiles, so every predicate is built against this same repository.
            IFindCondition<ReplicationLogRow> findCondition = GenericConditionBuilder<ReplicationLogRow>.BuildFindCondition(
                genericCondition,
                ((predicate) =>
                {
                    return ReplicationLogFindConditionBuilder.BuildFromPredicate(
                        orgId,
                        repId,
                        predicate,
                        storageFiles);
                }));

            List<ReplicationLogRow> logs = ReplicationLogReader.Read(
                findCondition,
                storageFiles.GetRepositoryReplicationLogFile(orgId, repId));

            return BuildReplicationLogInfoList(orgId, repId, logs, storageFiles, seidCache);
        }

        /// <summary>
        /// Returns the raw log rows for the given changesets, using each changeset's Id as the key
        /// into the mapping file.
        /// </summary>
        internal static List<ReplicationLogRow> GetReplicationLogsForChangesets(
            uint orgId,
            RepId repId,
            List<ChangesetRow> csets,
            StorageFiles storageFiles)
        {
            List<int> ids = new List<int>(csets.Count);

            foreach (ChangesetRow cset in csets)
                ids.Add(cset.Id);

            IdOffsetIndexRow[] indexes = IdOffsetIndexReader.ReadIndexes(
                ids,
                storageFiles.GetRepositoryReplicationLogMappingFile(orgId, repId));

            return ReplicationLogReader.ReadFromOffsets(
                indexes,
                storageFiles.GetRepositoryReplicationLogFile(orgId, repId));
        }

        /// <summary>
        /// Builds a map from source id to ReplicationSourceInfo that covers every distinct source
        /// referenced by the non-empty logs. Callers look up each log's ReplicationSourceId in it.
        /// </summary>
        internal static Dictionary<int, ReplicationSourceInfo> GetIndexedReplicationSourcesFromLogs(
            uint orgId,
            RepId repId,
            List<ReplicationLogRow> replicationLogs,
            StorageFiles storageFiles)
        {
            List<int> replicationSourceIds = new List<int>();

            for (int i = 0; i < replicationLogs.Count; ++i)
            {
                ReplicationLogRow log = replicationLogs[i];
                // Empty log rows are left out, so their source ids never reach the query.
                if (ReplicationLogRow.IsEmpty(ref log))
                    continue;

                // Duplicates are removed before querying: three logs from sources 4, 4 and 6
                // produce the id list [4, 6].
                if (replicationSourceIds.Contains(log.ReplicationSourceId))
                    continue;

                replicationSourceIds.Add(log.ReplicationSourceId);
            }

            List<ReplicationSourceRow> sources = ReplicationSourceReader.Read(
                new FindByReplicationSourceIds(replicationSourceIds),
                storageFiles.GetRepositoryReplicationSourcesFile(orgId, repId));

            Dictionary<int, ReplicationSourceInfo> results =
                new Dictionary<int, ReplicationSourceInfo>(sources.Count);

            for (int i = 0; i < sources.Count; ++i)
            {
                ReplicationSourceRow source = sources[i];
                // Dictionary.Add throws if two returned rows share an Id, so each Id is expected
                // to appear once among the rows read.
                results.Add(source.Id, BuildReplicationSource(ref source));
            }

            return results;
        }

        /// <summary>
        /// Returns the ids of all source rows that match an already built condition, as a set for
        /// membership tests.
        /// </summary>
        internal static HashSet<int> FindReplicationSourceIds(
            uint orgId,
            RepId repId,
            IFindCondition<ReplicationSourceRow> condition,
            StorageFiles storageFiles)
        {
            List<ReplicationSourceRow> sources = ReplicationSourceReader.Read(
                condition,
                storageFiles.GetRepositoryReplicationSourcesFile(orgId, repId));

            HashSet<int> results = new HashSet<int>();

            foreach (ReplicationSourceRow source in sources)
            {
                results.Add(source.Id);
            }

            return results;
        }

        /// <summary>
        /// Unlike GetReplicationSourcesForObjects, a log whose source id has no built source is
        /// left out rather than becoming null. The result can therefore be shorter than the input.
        /// </summary>
        static List<ReplicationLogEntryInfo> BuildReplicationLogInfoList(
            uint orgId,
            RepId repId,
            List<ReplicationLogRow> replicationLogs,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            Dictionary<int, ReplicationSourceInfo> replicationSources =
                GetIndexedReplicationSourcesFromLogs(orgId, repId, replicationLogs, storageFiles);

            List<ReplicationLogEntryInfo> results = new List<ReplicationLogEntryInfo>(replicationLogs.Count);
            for (int i = 0; i < replicationLogs.Count; ++ i)
            {
                ReplicationLogRow replicationLog = replicationLogs[i];
                ReplicationSourceInfo replicationSource;

                if (replicationSources.TryGetValue(
                        replicationLog.ReplicationSourceId, out replicationSource))
                {
                    results.Add(BuildReplicationLogInfo(
                        ref replicationLog, replicationSource,
                        seidCache.GetRepositorySeid(orgId, repId, replicationLog.OwnerId)));
                }
            }

            return results;
        }

        static ReplicationLogEntryInfo BuildReplicationLogInfo(
            ref ReplicationLogRow replicationLog,
            ReplicationSourceInfo replicationSource,
            SEID owner)
        {
            ReplicationLogEntryInfo result = new ReplicationLogEntryInfo();
            result.Id = replicationLog.Id;
            result.FIdOwner = replicationLog.OwnerId;
            result.Owner = owner;
            // The stored timestamp is read as a tick count. DateTime(long) leaves Kind unspecified
            // even though the value goes into the UTC field.
            result.UtcTimeStamp = new DateTime(replicationLog.Timestamp);
            result.Source = replicationSource;
            result.bPackage = replicationLog.IsPackageReplication;
            return result;
        }

        /// <summary>
        /// Uses the same condition-building pattern as FindReplicationLogs, but the predicate
        /// builder is given repId and storageFiles without orgId.
        /// </summary>
        internal static List<ReplicationSourceInfo> FindReplicationSources(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles)
        {
            IFindCondition<ReplicationSourceRow> findCondition =
                GenericConditionBuilder<ReplicationSourceRow>.BuildFindCondition(
                    genericCondition,
                    ((predicate) =>
                        {
                            return ReplicationSourceFindConditionBuilder.BuildFromPredicate(
                                repId,
                                predicate,
                                storageFiles);
                        }));

            List<ReplicationSourceRow> sources = ReplicationSourceReader.Read(
                findCondition,
                storageFiles.GetRepositoryReplicationSourcesFile(orgId, repId));

            List<ReplicationSourceInfo> results =
                new List<ReplicationSourceInfo>(sources.Count);

            for (int i = 0; i < sources.Count; ++i)
            {
                ReplicationSourceRow source = sources[i];
                ReplicationSourceInfo info = BuildReplicationSource(ref source);
                // Empty rows come back as null and are skipped, so only real sources are returned.
                if (info == null)
                    continue;

                results.Add(info);
            }

            return results;
        }

        /// <summary>
        /// Returns null for an empty row. Otherwise it copies the id, the GUID converted to a Guid,
        /// the repository name and the server into a new ReplicationSourceInfo.
        /// </summary>
        static ReplicationSourceInfo BuildReplicationSource(
            ref ReplicationSourceRow replicationSource)
        {
            if (ReplicationSourceRow.IsEmpty(ref replicationSource))
                return null;

            ReplicationSourceInfo result = new ReplicationSourceInfo();
            result.Id = replicationSource.Id;
            result.GUID = new Guid(replicationSource.Guid);
            result.RepositoryName = replicationSource.Repository;
            result.Server = replicationSource.Server;
            return result;
        }
    }
}
