/*
 * Repository lookups across the server: list all repositories or their ids, resolve a repository
 * by id or name to its info, GUID or RepId, check whether a name exists, get usage stats, and take
 * the next object id for the repositories.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IRepositoryQuery
    {
        long GetNextRepositoriesObjectId();

        List<RepositoryInfo> GetAllRepositories();

        RepositoryInfo GetRepositoryInfo(
            RepId repId);

        RepositoryInfo GetRepositoryInfoByName(string name);

        Guid GetRepositoryGuid(
            RepId repId);

        List<RepId> GetRepIdList();

        bool RepositoryExists(string name);

        RepId GetRepositoryId(string name);

        RepositoryServerUsageStats GetRepositoryServerUsageStats();
    }
}
