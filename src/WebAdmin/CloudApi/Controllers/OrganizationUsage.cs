/*
 * Builds usage reports for organizations from the per-repository and per-user usage files. Each
 * file is read by the organization id that IGetOrganizationId resolves from the name. Get returns
 * the per-user and organization-wide parts chosen by flags. GetSummary adds up sizes over many
 * organizations, and GroupedByRepo lists a size for each repository that IRepositoriesQuery
 * reports.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Codice.CM.Server;
using Codice.CM.Server.Azure.Usage;
using Codice.CM.Server.Cloud;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Models;
namespace WebAdmin.CloudApi.Controllers
{
using Codice.CM.Common;
using WebAdmin.WebApi.Controllers;
internal class OrganizationUsage : IOrganizationUsage
{
/// <summary>
/// Each part is computed only when its flag is set in fields and is null otherwise, so a request
/// with neither flag returns just the name.
/// </summary>
CalculateOrganizationsUsageResponse.OrganizationUsage IOrganizationUsage.Get(
            string organization,
            UsageFields.Values fields)
{
    return new CalculateOrganizationsUsageResponse.OrganizationUsage
    {
        OrganizationName = organization,
        UsersInfo = fields.HasFlag(UsageFields.Values.UsersInfo)
            ? GetUsagePerUser(organization) : null,
        OrganizationInfo = fields.HasFlag(UsageFields.Values.OrganizationInfo)
            ? GetGlobalUsage(organization) : null
    };
}
/// <summary>
/// Adds up the database, data and tree sizes of every listed organization. An empty list gives
/// zeros, and a name listed twice is counted twice.
/// </summary>
CalculateOrganizationsUsageSummaryResponse IOrganizationUsage.GetSummary(
            List<string> organizations)
{
    var response = new CalculateOrganizationsUsageSummaryResponse();

    foreach (string organization in organizations)
    {
        OrganizationUsageSummary usage = UsagePerRepositoryFile.GetOrganizationSummary(
            mGetOrganizationId.GetOrganizationId(organization));

        response.DatabaseSize += usage.DatabaseSize;
        response.DataSize += usage.DataSize;
        response.TreeSize += usage.TreeSize;
    }

    return response;
}
/// <summary>
/// Repositories come from the query, not from the usage file. A repository with no usage entry gets
/// size 0. Usage entries for repositories the query does not return are left out of both the list
/// and Total. ToDictionary throws if the usage file holds the same RepId twice.
/// </summary>
OrganizationUsageResponse IOrganizationUsage.GroupedByRepo(string organization)
{
    var response = new OrganizationUsageResponse { OrganizationName = organization };

    OrganizationUsagePerRepository usages = UsagePerRepositoryFile.GetOrganizationUsage(
        mGetOrganizationId.GetOrganizationId(organization));

    var sizeByRepId = usages.RepositoryUsages.ToDictionary(u => u.RepId);

    IEnumerable<RepositoryModel> repositoriesInOrg =
        mRepositoriesQuery.GetAllForOrganization(organization);

    foreach (RepositoryModel repo in repositoriesInOrg)
    {
        Codice.CM.Server.Azure.Usage.RepositoryUsage usage;
        if (!sizeByRepId.TryGetValue(repo.RepId, out usage))
            usage = new Codice.CM.Server.Azure.Usage.RepositoryUsage();

        // The size of a repository is the sum of its database, complete tree, partial tree and
        // data sizes; for 10, 5, 0 and 20 it is 35.
        ulong size = usage.DatabaseSize + usage.CompleteTreesSize
            + usage.PartialTreesSize + usage.DataSize;

        response.Repositories.Add(
            new OrganizationUsageResponse.Repository { Name = repo.Name, Size = size });

        response.Total += size;
    }

    return response;
}
/// <summary>
/// Traffic not tied to any repository and the repositories database size are the starting values,
/// and then each repository adds its own counts. For example, 100 received bytes outside
/// repositories plus repositories with 20 and 30 gives an Inbound of 150. Metadata adds each
/// repository's DatabaseSize on top of RepositoriesDatabaseSize. Tree sizes are not counted here.
/// </summary>
CalculateOrganizationsUsageResponse.OrganizationUsage.OrganizationUsageInfo GetGlobalUsage(string organization)
{
    OrganizationUsagePerRepository organizationUsage = UsagePerRepositoryFile.GetOrganizationUsage(
            mGetOrganizationId.GetOrganizationId(organization));

    var organizationUsageInfo = new CalculateOrganizationsUsageResponse.OrganizationUsage.OrganizationUsageInfo()
    {
        Network = new CalculateOrganizationsUsageResponse.OrganizationUsage.NetworkTraffic()
        {
            Inbound = organizationUsage.NoRepositoryRelatedReceivedBytes,
            Outbound = organizationUsage.NoRepositoryRelatedSentBytes
        },
        ObjectsCount = new CalculateOrganizationsUsageResponse.OrganizationUsage.ObjectsCount(),
        OperationsCount = new CalculateOrganizationsUsageResponse.OrganizationUsage.OperationsCount(),
        Size = new CalculateOrganizationsUsageResponse.OrganizationUsage.OrganizationSize()
        {
            Metadata = organizationUsage.RepositoriesDatabaseSize,
        }
    };

    foreach (Codice.CM.Server.Azure.Usage.RepositoryUsage repositoryUsage in organizationUsage.RepositoryUsages)
    {
        organizationUsageInfo.Network.Inbound += repositoryUsage.ReceivedBytes;
        organizationUsageInfo.Network.Outbound += repositoryUsage.SentBytes;

        organizationUsageInfo.ObjectsCount.Branches += repositoryUsage.BranchesCount;
        organizationUsageInfo.ObjectsCount.Changesets += repositoryUsage.ChangesetsCount;
        organizationUsageInfo.ObjectsCount.FilesOver100Mb += repositoryUsage.FilesOver100MBCount;
        organizationUsageInfo.ObjectsCount.Revisions += repositoryUsage.RevisionsCount;

        organizationUsageInfo.OperationsCount.BranchExplorer += repositoryUsage.BranchExplorersCount;
        organizationUsageInfo.OperationsCount.Checkin += repositoryUsage.CheckinsCount;
        organizationUsageInfo.OperationsCount.DeleteChangeset += repositoryUsage.DeletedChangesetsCount;
        organizationUsageInfo.OperationsCount.Diff += repositoryUsage.DiffsCount;
        organizationUsageInfo.OperationsCount.Merge += repositoryUsage.MergesCount;
        organizationUsageInfo.OperationsCount.Pull += repositoryUsage.PullsCount;
        organizationUsageInfo.OperationsCount.Push += repositoryUsage.PushesCount;

        organizationUsageInfo.Size.Data += repositoryUsage.DataSize;
        organizationUsageInfo.Size.Metadata += repositoryUsage.DatabaseSize;
    }

    return organizationUsageInfo;
}

/// <summary>
/// Users and UserUsages are parallel lists read by index, so UserUsages needs an entry for every
/// index of Users or the indexing fails. The user entry is returned as Email. Only traffic and
/// operation counts are copied, not object counts.
/// </summary>
List<CalculateOrganizationsUsageResponse.OrganizationUsage.UserInfo> GetUsagePerUser(string organization)
{
    OrganizationUsagePerUser organizationUsage = UsagePerUserFile.GetOrganizationUsage(
            mGetOrganizationId.GetOrganizationId(organization));

    // Capacity is preset to the number of users, which is exactly the number of entries added.
    var usagePerUser = new List<CalculateOrganizationsUsageResponse.OrganizationUsage.UserInfo>(organizationUsage.Users.Count);

    for (int i = 0; i < organizationUsage.Users.Count; i++)
    {
        usagePerUser.Add(new CalculateOrganizationsUsageResponse.OrganizationUsage.UserInfo()
        {
            Email = organizationUsage.Users[i],

            Network = new CalculateOrganizationsUsageResponse.OrganizationUsage.NetworkTraffic()
            {
                Inbound = organizationUsage.UserUsages[i].ReceivedBytes,
                Outbound = organizationUsage.UserUsages[i].SentBytes
            },

            OperationsCount = new CalculateOrganizationsUsageResponse.OrganizationUsage.OperationsCount()
            {
                BranchExplorer = organizationUsage.UserUsages[i].BranchExplorersCount,
                Checkin = organizationUsage.UserUsages[i].CheckinsCount,
                DeleteChangeset = organizationUsage.UserUsages[i].DeletedChangesetsCount,
                Diff = organizationUsage.UserUsages[i].DiffsCount,
                Merge = organizationUsage.UserUsages[i].MergesCount,
                Pull = organizationUsage.UserUsages[i].PullsCount,
                Push = organizationUsage.UserUsages[i].PushesCount
            }
        });
    }

    return usagePerUser;
}
/// <summary>
/// Both dependencies are stored as given. The usage files are reached through the static
/// UsagePerRepositoryFile and UsagePerUserFile instead.
/// </summary>
internal OrganizationUsage(
            IRepositoriesQuery repositoriesQuery,
            IGetOrganizationId getOrganizationId)
{
    mRepositoriesQuery = repositoriesQuery;
    mGetOrganizationId = getOrganizationId;
}
        private readonly IRepositoriesQuery mRepositoriesQuery;
        private readonly IGetOrganizationId mGetOrganizationId;
}
}
