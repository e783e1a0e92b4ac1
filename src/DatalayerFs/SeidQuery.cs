/*
 * Answers SEID lookups for the current organization. The static helpers read a repository's seid
 * file directly and filter its rows by a condition, while the interface methods answer from
 * SeidCache. Both work by organization and repository id, through StorageFiles and the repository
 * list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal class SeidQuery : ISeidQuery
    {
        readonly StorageFiles mStorageFiles;

        readonly SeidCache mSeidCache;
        readonly IGetOrganizationId mGetOrganizationId;

        internal SeidQuery(StorageFiles storageFiles, SeidCache seidCache, IGetOrganizationId getOrganizationId)
        {
            mStorageFiles = storageFiles;

            mSeidCache = seidCache;
            mGetOrganizationId = getOrganizationId;
        }

        internal static bool IsOwnerSeid(SEID seid)
        {
            return seid.Data == SEIDConsts.OWNER_SEID.Data;
        }

        /// <summary>
        /// Reads only the rows whose name satisfies nameCondition and returns their row ids as a
        /// set, so ids come back without duplicates.
        /// </summary>
        internal static HashSet<int> FindRepositorySeidIdsForName(
            uint orgId, RepId repId, Func<string, bool> nameCondition, StorageFiles storageFiles)
        {
            IList<SeidRow> seidRows = SeidReader.Read(
                new FindBySeidNameCondition(nameCondition), storageFiles.GetRepositorySeidFile(orgId, repId));

            HashSet<int> offsetIds = new HashSet<int>();

            foreach (SeidRow seidRow in seidRows)
                offsetIds.Add(seidRow.Id);

            return offsetIds;
        }

        /// <summary>
        /// Turns the generic condition into a row condition, building each leaf predicate with the
        /// seid condition builder for this repository. It then reads the matching rows from the
        /// repository's seid file and converts each row into a SEID in file order.
        /// </summary>
        internal static List<SEID> FindUsers(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles)
        {
            IFindCondition<SeidRow> seidGenericFindCondition =
                FindConditions.GenericConditionBuilder<SeidRow>.BuildFindCondition(genericCondition,
                    predicate => FindConditions.SeidFindConditionBuilder.BuildFromPredicate(
                        repId, predicate, storageFiles));

            List<SeidRow> seidRows = SeidReader.Read(
                seidGenericFindCondition,
                storageFiles.GetRepositorySeidFile(orgId, repId));

            List<SEID> seids = new List<SEID>(seidRows.Count);

            foreach (SeidRow seidRow in seidRows)
                seids.Add(SeidRow.BuildSeid(seidRow));

            return seids;
        }

        /// <summary>
        /// Starts from the list of SEIDs for the organization-level file and appends the SEIDs of
        /// each repository in the order the repository list returns them.
        /// </summary>
        IList ISeidQuery.GetAllSeid()
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            List<SEID> allSeids = mSeidCache.GetAllSeidsForRepositories(orgId);

            IList<RepId> repIds = RepositoryQuery.GetRepIdList(orgId, mStorageFiles);

            foreach (RepId repId in repIds)
                allSeids.AddRange(mSeidCache.GetAllSeidsForRepository(orgId, repId));

            return allSeids;
        }

        bool ISeidQuery.RepositorySeidExists(RepId repId, SEID seid)
        {
            return mSeidCache.ExistsRepositorySeid(
                Organizations.GetOrganizationId(mGetOrganizationId), repId, seid);
        }

        /// <summary>
        /// The cached row id is an int widened to long, and -1 signals that the repository has no
        /// such SEID.
        /// </summary>
        long ISeidQuery.GetRepositorySeidId(RepId repId, SEID seid)
        {
            if (mSeidCache.TryGetRepositorySeidId(
                    Organizations.GetOrganizationId(mGetOrganizationId), repId, seid, out int offsetId))
                return offsetId;

            return -1;
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
