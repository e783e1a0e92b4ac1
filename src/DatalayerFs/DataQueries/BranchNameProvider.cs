/*
 * Supplies the branch name resolver with the id, parent id and name of requested branches of one
 * repository, read from the repository's branch and branch name files.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    internal class BranchNameProvider : Codice.CM.Data.BranchNameResolver.IDataProvider
    {
        internal BranchNameProvider(StorageFiles storageFiles, IGetOrganizationId getOrganizationId)
        {
            mStorageFiles = storageFiles;
            mGetOrganizationId = getOrganizationId;
        }

        List<Codice.CM.Common.IBranchNameResolverData>  Codice.CM.Data.BranchNameResolver.IDataProvider.
            GetBranchNameResolverDatas(RepId repId, ICollection<long> brIds)
        {
            // The organization id is looked up on each call rather than stored, so it reflects
            // what the supplier returns at call time.
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            List<BranchRow> rows = BranchReader.Read(new FindByBranchIds(brIds),
                mStorageFiles.GetRepositoryBranchesFile(orgId, repId));

            // Names are returned in row order, so names[i] belongs to rows[i].
            List<string> names = BranchQuery.GetBranchNames(rows,
                mStorageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            List<Codice.CM.Common.IBranchNameResolverData> datas =
                new List<Codice.CM.Common.IBranchNameResolverData>();

            for (int i = 0; i < rows.Count; i++)
                datas.Add(new Codice.CM.Data.BranchNameResolver.Data(
                    rows[i].Id, rows[i].ParentId, names[i]));

            return datas;
        }

        StorageFiles mStorageFiles;
        IGetOrganizationId mGetOrganizationId;
    }
}
