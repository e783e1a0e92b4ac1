/*
 * Answers move and remove queries over the repository's move realizations file. A GenericCondition
 * is turned into a row filter, with each predicate handed to the moved or removed condition
 * builder, and the move- or remove-specific condition is then added. The revisions referenced by
 * the matching rows are fetched in one batch through GetIndexedRevisions, and rows whose revisions
 * could not be loaded are dropped. The remaining rows are mapped to info objects, with the owner
 * resolved through seidCache. Moves and removes share the row type and file and differ only in the
 * added condition and in which columns are mapped.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.FindConditions;

using DatalayerFs.Caches;

namespace DatalayerFs.DataQueries
{
    static class MoveRealizationQuery
    {
        internal static List<MoveRealizationInfo> FindMoveRealizations(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles,
            SeidCache seidCache,
            RevisionIndexCache revisionIndexCache)
        {
            IFindCondition<MoveRealizationRow> findCondition =
                GenericConditionBuilder<MoveRealizationRow>.BuildFindCondition(
                    genericCondition,
                    delegate(Codice.CM.Common.Predicate predicate)
                    {
                        return MovedFindConditionBuilder.BuildFromPredicate(
                            orgId, repId, predicate, storageFiles);
                    });

            // Added after the generic condition, so one file can serve both moves and removes;
            // FindRemoveRealizations applies the remove counterpart to the same rows.
            findCondition = MovedFindConditionBuilder
                .AddMoveRealizationCondition(findCondition);

            List<MoveRealizationRow> moveRealizations =
                MoveRealizationReader.Read(
                    findCondition,
                    storageFiles.GetRepositoryMoveRealizationsFile(orgId, repId));

            // A set, so a revision referenced by several rows, or as both source and destination,
            // is requested only once.
            HashSet<int> revIds = new HashSet<int>();

            foreach (MoveRealizationRow moveRealRow in moveRealizations)
            {
                revIds.Add(moveRealRow.SrcRevId);
                revIds.Add(moveRealRow.DstRevId);
            }

            Dictionary<int, RevisionInfo> indexedRevs = GetIndexedRevisions(
                orgId, repId, revIds, storageFiles, seidCache, revisionIndexCache);

            List<MoveRealizationInfo> infos = new List<MoveRealizationInfo>(
                moveRealizations.Count);

            foreach (MoveRealizationRow moveRealRow in moveRealizations)
            {
                RevisionInfo srcDirRev;

                // A row is skipped when either its source or its destination revision was not
                // returned.
                if (!indexedRevs.TryGetValue(
                        moveRealRow.SrcRevId, out srcDirRev))
                    continue;

                RevisionInfo dstDirRev;

                if (!indexedRevs.TryGetValue(
                        moveRealRow.DstRevId, out dstDirRev))
                    continue;

                MoveRealizationInfo info = new MoveRealizationInfo();

                info.Id = moveRealRow.Id;
                info.RepId = repId;
                info.FIdOwner = moveRealRow.OwnerId;
                // The owner is resolved for each row, and the raw OwnerId is also kept in
                // FIdOwner.
                info.Owner = seidCache.GetRepositorySeid(
                    orgId, repId, moveRealRow.OwnerId);

                // Timestamp holds ticks and is turned directly into a DateTime.
                info.UtcTimeStamp = new DateTime(moveRealRow.Timestamp);
                info.GUID = new Guid(moveRealRow.Guid);
                info.FIdAcl = 0L; // not set
                info.ItemId = moveRealRow.ItemId;

                info.SrcDirRev = srcDirRev;
                info.DstDirRev = dstDirRev;

                info.SrcCmPath = moveRealRow.SrcPath;
                info.DstCmPath = moveRealRow.DstPath;

                infos.Add(info);
            }

            return infos;
        }

        internal static List<RemovedRealizationInfo> FindRemoveRealizations(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles,
            SeidCache seidCache,
            RevisionIndexCache revisionIndexCache)
        {
            IFindCondition<MoveRealizationRow> findCondition =
                GenericConditionBuilder<MoveRealizationRow>.BuildFindCondition(
                    genericCondition,
                    delegate (Codice.CM.Common.Predicate predicate)
                    {
                        return RemovedFindConditionBuilder.BuildFromPredicate(
                            orgId, repId, predicate, storageFiles);
                    });

            findCondition = RemovedFindConditionBuilder
                .AddRemoveRealizationCondition(findCondition);

            List<MoveRealizationRow> removeRealizations =
                MoveRealizationReader.Read(
                    findCondition,
                    storageFiles.GetRepositoryMoveRealizationsFile(orgId, repId));

            // Removes only need the source directory revision, so DstRevId is never read here.
            HashSet<int> revIds = new HashSet<int>();

            foreach (MoveRealizationRow removeRealRow in removeRealizations)
            {
                revIds.Add(removeRealRow.SrcRevId);
            }

            Dictionary<int, RevisionInfo> indexedRevs = GetIndexedRevisions(
                orgId, repId, revIds, storageFiles, seidCache, revisionIndexCache);

            List<RemovedRealizationInfo> infos = new List<RemovedRealizationInfo>(
                removeRealizations.Count);

            foreach (MoveRealizationRow removeRealRow in removeRealizations)
            {
                RevisionInfo srcDirRev;

                // Without its directory revision the remove row is left out of the result.
                if (!indexedRevs.TryGetValue(
                        removeRealRow.SrcRevId, out srcDirRev))
                    continue;

                RemovedRealizationInfo info = new RemovedRealizationInfo();

                info.Id = removeRealRow.Id;
                info.RepId = repId;
                info.FIdOwner = removeRealRow.OwnerId;
                info.Owner = seidCache.GetRepositorySeid(
                    orgId, repId, removeRealRow.OwnerId);

                info.UtcTimeStamp = new DateTime(removeRealRow.Timestamp);
                info.GUID = new Guid(removeRealRow.Guid);
                info.FIdAcl = 0L; // not set
                info.ItemId = removeRealRow.ItemId;

                // The removed item's directory revision and path both come from the source
                // columns.
                info.DirRev = srcDirRev;

                info.CmPath = removeRealRow.SrcPath;

                infos.Add(info);
            }

            return infos;
        }

        /// <summary>
        /// Loads the given revisions in one call and indexes them by Id cast to int. Null entries
        /// in the returned list are skipped, so missing revisions are simply absent and callers
        /// drop the rows that refer to them. A repeated Id would make Add throw.
        /// </summary>
        static Dictionary<int, RevisionInfo> GetIndexedRevisions(
            uint orgId,
            RepId repId,
            HashSet<int> revIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            RevisionIndexCache revisionIndexCache)
        {
            List<RevisionInfo> revInfos = RevisionQuery.GetRevisionInfos(
                orgId,
                repId,
                new List<int>(revIds),
                storageFiles,
                seidCache,
                revisionIndexCache);

            Dictionary<int, RevisionInfo> indexedRevInfos =
                new Dictionary<int, RevisionInfo>(revInfos.Count);

            foreach (RevisionInfo revInfo in revInfos)
            {
                if (revInfo == null)
                    continue;

                indexedRevInfos.Add((int)revInfo.Id, revInfo);
            }

            return indexedRevInfos;
        }
    }
}
