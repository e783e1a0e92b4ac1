/*
 * Handles repository administration: existence check, creation, adding from a repositoryDb name,
 * deletion, renaming, listing, and info by RepId or by name. It also covers commit and rollback of
 * a transaction by Guid, server info, database checks that return non-generic lists, and
 * connection checks for the server or for one named repository.
 */
using System;
using System.Collections;

using Codice.CM.Common;

namespace Codice.CM.Interfaces

{
    public interface IRepositoryHandler
    {
        bool CheckRepositoryExists(string repositoryName);

        RepositoryInfo CreateRepository(string repositoryName);

        void AddRepository(string repositoryDb, string repositoryName);

        void DeleteRepository(RepId repId);

        void RenameRepository(RepId repId, string newName);

        RepositoryInfo[] GetRepositoryList();

        RepositoryInfo GetRepositoryInfo(RepId repId);

        RepositoryInfo GetRepositoryInfo(string name);

        void RepCommitTransaction(Guid trId);

        void RepRollbackTransaction(Guid trId);

        RepositoryServerInfo GetRepositoryServerInfo();

        IList CheckRepositoryServerDB();

        IList CheckRepositoryDB(RepId repId);

        bool CheckConnection();

        SEIDWorkingMode GetWorkingMode();
        bool CheckConnection(string repName);
    }
}
