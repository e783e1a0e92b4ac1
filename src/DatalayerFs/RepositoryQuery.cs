/*
 * Answers repository lookups for the current organization from per-organization storage files: by
 * name, by RepId, or as a full listing of live and deleted repositories. Each interface method
 * resolves the organization id first, then reads rows through RepositoryReader or
 * DeletedRepositoryReader and turns them into RepositoryInfo or RepId values. Module rows share
 * the Id of their root repository and differ by ModuleId; a row whose ParentModuleId differs from
 * its ModuleId hangs under another row. Display names come from walking that chain and joining
 * names with '/'.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs {
  public class RepositoryQuery : IRepositoryQuery {
    internal static RepositoryRow GetRepositoryByName(
        uint orgId, string name, StorageFiles storageFiles) {
      // A plain name is matched directly against the repositories file; a module name is parsed
      // and resolved level by level through GetModule. When nothing matches, the caller gets an
      // empty row, which callers test with RepositoryRow.IsEmpty.
      if (!Module.IsModule(name))
        return RepositoryReader.ReadFirst(
          new FindByRepositoryName(name),
          storageFiles.GetRepositoriesFile(orgId));

      return GetModule(orgId, Module.FromString(name), storageFiles);
    }

    static RepId GetRepositoryId(ref RepositoryRow repo) {
      // A nonzero ModuleId marks a module row, so the RepId carries both parts; a root repository
      // (ModuleId 0) gets the single-argument RepId.
      if (repo.ModuleId != 0)
        return new RepId(repo.Id, repo.ModuleId);

      return new RepId(repo.Id);
    }

    static RepId GetRepositoryId(ref DeletedRepositoryRow repo) {
      if (repo.ModuleId != 0)
        return new RepId(repo.Id, repo.ModuleId);

      return new RepId(repo.Id);
    }

    /// <summary>
    /// Returns one RepId per stored live row, in file order; deleted repositories are not included.
    /// </summary>
    public static List<RepId> GetRepIdList(uint orgId, StorageFiles storageFiles) {
      List<RepositoryRow> repoList =
        RepositoryReader.ReadAll(storageFiles.GetRepositoriesFile(orgId));

      List<RepId> result = new List<RepId>();

      for (int i = 0; i < repoList.Count; i++) {
        RepositoryRow repo = repoList[i];
        result.Add(GetRepositoryId(ref repo));
      }

      return result;
    }

    internal static RepositoryRow GetRepositoryByRepId(
        uint orgId, RepId repId, StorageFiles storageFiles) {
      // Matches on both Id and ModuleId, so a root repository and its modules, which share an Id,
      // are told apart.
      return RepositoryReader.ReadFirst(
        new FindByRepositoryId(repId.Id, repId.ModuleId),
        storageFiles.GetRepositoriesFile(orgId));
    }

    internal RepositoryQuery(
        ISequences sequencer, StorageFiles storageFiles, SeidCache seidCache,
        IGetOrganizationId getOrganizationId) {
      mSequences = sequencer;
      mStorageFiles = storageFiles;
      mSeidCache = seidCache;
      mGetOrganizationId = getOrganizationId;
    }

    long IRepositoryQuery.GetNextRepositoriesObjectId() {
      return mSequences.GetNextRepositoriesObjectId();
    }

    List<RepositoryInfo> IRepositoryQuery.GetAllRepositories() {
      // The organization is resolved on every call rather than stored, so one instance serves
      // whichever organization the resolver reports at call time.
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
      LockedStorageFile file = mStorageFiles.GetRepositoriesFile(orgId);
      List<RepositoryRow> repositories = RepositoryReader.ReadAll(file);
      // Sorting must happen before GetSolvedRepositoryNames, because the returned names are
      // matched back to rows by index: the first repositories.Count names belong to live rows, the
      // rest to deleted rows.
      repositories.Sort(new RepositoryRowComparer());
      List<DeletedRepositoryRow> deletedRepositories = GetDeletedRepositories(orgId);
      deletedRepositories.Sort(new DeletedRepositoryRowComparer());
      List<string> repositoryNames = GetSolvedRepositoryNames(repositories, deletedRepositories);
      ThreadSafeBidirectionalCache<int, SEID> repositoriesSeidCache =
          mSeidCache.GetRepositoriesCache(orgId);

      List<RepositoryInfo> repoInfoList = new List<RepositoryInfo>(repositories.Count);

      for (int i = 0; i < repositories.Count; i++) {
        RepositoryRow repo = repositories[i];
        repoInfoList.Add(BuildRepositoryInfo(
          ref repo, repositoryNames[i], repositoriesSeidCache));
      }

      for (int i = 0; i < deletedRepositories.Count; i++) {
        DeletedRepositoryRow repo = deletedRepositories[i];
        repoInfoList.Add(BuildDeletedRepositoryInfo(
          ref repo, repositoryNames[i + repositories.Count], repositoriesSeidCache));
      }

      return repoInfoList;
    }

    List<DeletedRepositoryRow> GetDeletedRepositories(uint orgId) {
      string file = mStorageFiles.Paths.GetDeletedRepositoriesFile(orgId);

      // A missing deleted-repositories file means nothing has been deleted, so an empty list is
      // returned instead of opening the file.
      if (!File.Exists(file))
        return new List<DeletedRepositoryRow>(0);
        
      LockedStorageFile lockedFile = mStorageFiles.GetDeletedRepositoriesFile(orgId);
      return DeletedRepositoryReader.ReadAll(lockedFile);
    }

    Guid IRepositoryQuery.GetRepositoryGuid(RepId repId) {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
      RepositoryRow row = GetRepositoryByRepId(orgId, repId, mStorageFiles);
      // An unknown RepId yields Guid.Empty instead of throwing.
      return RepositoryRow.IsEmpty(ref row) ? Guid.Empty : new Guid(row.Guid);
    }

    RepositoryInfo IRepositoryQuery.GetRepositoryInfo(RepId repId) {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
      RepositoryRow row = GetRepositoryByRepId(orgId, repId, mStorageFiles);
      // The name here is the full '/'-joined path, unlike GetRepositoryInfoByName, which keeps the
      // name it was given. An unknown RepId ends in a null RepositoryInfo.
      return BuildRepositoryInfo(ref row, GetSolvedRepositoryName(ref row), mSeidCache.GetRepositoriesCache(orgId));
    }

    bool IRepositoryQuery.RepositoryExists(string name) {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
      RepositoryRow repositoryRow = GetRepositoryByName(orgId, name, mStorageFiles);
      return !RepositoryRow.IsEmpty(ref repositoryRow);
    }

    RepId IRepositoryQuery.GetRepositoryId(string name) {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
      RepositoryRow repositoryRow = GetRepositoryByName(orgId, name, mStorageFiles);

      // Unknown names map to RepId.Invalid.
      return RepositoryRow.IsEmpty(ref repositoryRow) ? RepId.Invalid :
        GetRepositoryId(ref repositoryRow);
    }

    string GetSolvedRepositoryName(ref RepositoryRow repo) {
      string repositoryName = repo.Name;
      RepositoryRow currentRepo = repo;

      // A row whose ParentModuleId equals its ModuleId is the top of its chain. Each step looks up
      // the row with the same Id whose ModuleId is this row's ParentModuleId and prepends its
      // name. Example: module "lib" (Id 5, ModuleId 3, ParentModuleId 0) finds root "main" (Id 5,
      // ModuleId 0, ParentModuleId 0) and becomes "main/lib", where the loop ends. A missing
      // parent stops the walk and keeps the partial name. Each step reads the repositories file
      // again.
      while (currentRepo.ParentModuleId != currentRepo.ModuleId) {
        RepId currentRepoId = new RepId(currentRepo.Id, currentRepo.ParentModuleId);
        uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
        currentRepo = GetRepositoryByRepId(orgId, currentRepoId, mStorageFiles);

        if (RepositoryRow.IsEmpty(ref currentRepo))
          break;

        repositoryName = currentRepo.Name + '/' + repositoryName;
      }
      return repositoryName;
    }

    List<string> GetSolvedRepositoryNames(
        List<RepositoryRow> repos, List<DeletedRepositoryRow> deletedRepos) {
      // Rows are indexed by (Id, ModuleId) so parent lookups do not re-read the file;
      // Dictionary.Add throws if two rows share that key.
      Dictionary<RepId, RepositoryRow> repositories =
          new Dictionary<RepId, RepositoryRow>(repos.Count);
      Dictionary<RepId, DeletedRepositoryRow> deletedRepositories =
          new Dictionary<RepId, DeletedRepositoryRow>(deletedRepos.Count);

      foreach (RepositoryRow repo in repos)
        repositories.Add(new RepId(repo.Id, repo.ModuleId), repo);

      foreach (DeletedRepositoryRow deletedRepo in deletedRepos)
        deletedRepositories.Add(new RepId(deletedRepo.Id, deletedRepo.ModuleId), deletedRepo);

      // Names come out in input order, live rows first and deleted rows after, which
      // GetAllRepositories relies on.
      List<string> repositoryNames = new List<string>(repos.Count + deletedRepos.Count);

      for (int i = 0; i < repos.Count; i++) {
        string repositoryName = repos[i].Name;
        RepositoryRow currentRepo = repos[i];

        // Same walk as GetSolvedRepositoryName, but through the in-memory index.
        while (currentRepo.ParentModuleId != currentRepo.ModuleId) {
          if (!repositories.TryGetValue(
            new RepId(currentRepo.Id, currentRepo.ParentModuleId), out currentRepo))
            break;

          repositoryName = currentRepo.Name + '/' + repositoryName;
        }

        repositoryNames.Add(repositoryName);
      }

      for (int i = 0; i < deletedRepos.Count; i++) {
        string repositoryName = deletedRepos[i].Name;
        DeletedRepositoryRow currentRepo = deletedRepos[i];
        uint currentId = currentRepo.Id;
        uint currentModuleId = currentRepo.ModuleId;
        uint currentParentModuleId = currentRepo.ParentModuleId;

        // A deleted row's parent is looked up among live rows first, then among deleted rows.
        while (currentParentModuleId != currentModuleId) {
          RepId currentRepoId = new RepId(currentId, currentParentModuleId);
          RepositoryRow repo;

          // A live parent continues the walk from that parent's own ids.
          if (repositories.TryGetValue(currentRepoId, out repo)) {
            repositoryName = repo.Name + '/' + repositoryName;
            currentId = repo.Id;
            currentModuleId = repo.ModuleId;
            currentParentModuleId = repo.ParentModuleId;

          } else if (deletedRepositories.TryGetValue(currentRepoId, out currentRepo)) {
            repositoryName = currentRepo.Name + '/' + repositoryName;
            currentId = currentRepo.Id;
            currentModuleId = currentRepo.ModuleId;
            currentParentModuleId = currentRepo.ParentModuleId;
            // A deleted parent's name is prepended and the walk stops there, so ancestors above it
            // are not added.
            break;
          }
          else
            break;
        }

        repositoryNames.Add(repositoryName);
      }

      return repositoryNames;
    }

    SeidRow GetSeidFromList(int id, List<SeidRow> seids) {
      // Linear search by Id; SeidRow.Empty is returned when no row matches.
      foreach (SeidRow seidRow in seids)
        if (seidRow.Id == id)
          return seidRow;

      return SeidRow.Empty;
    }

    RepositoryServerUsageStats IRepositoryQuery.GetRepositoryServerUsageStats() {
      mLog.Debug("GetRepositoryServerUsageStats - Pending implementation");
      // Fixed counts are returned without reading any storage.
      return new RepositoryServerUsageStats() {
        BranchCount = 1,
        ChangesetCount = 1,
        MergeCount = 0,
        RepositoryCount = 1,
        RevisionCount = 1
      };
    }

    List<RepId> IRepositoryQuery.GetRepIdList() {
      return GetRepIdList(Organizations.GetOrganizationId(mGetOrganizationId), mStorageFiles);
    }

    RepositoryInfo IRepositoryQuery.GetRepositoryInfoByName(string name) {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
      RepositoryRow repData = GetRepositoryByName(orgId, name, mStorageFiles);
      // The caller's name is passed through unchanged, so for a module it stays in the form it was
      // queried with.
      return BuildRepositoryInfo(ref repData, name, mSeidCache.GetRepositoriesCache(orgId));
    }

    static RepositoryInfo BuildRepositoryInfo(
        ref RepositoryRow repData, string name, ThreadSafeBidirectionalCache<int, SEID> repositoriesSeidCache) {
      // Empty rows, from a failed lookup, become null rather than an exception.
      if (RepositoryRow.IsEmpty(ref repData))
        return null;

      SEID ownerSeid;

      // The owner is resolved through the in-memory SEID cache only; an owner id not in the cache
      // gives a null owner instead of a failure.
      if (!repositoriesSeidCache.TryGetDirect(repData.OwnerId, out ownerSeid))
        ownerSeid = null;

      ServerSettings serverSettings = ServerSettings.Get();

      return new RepositoryInfo(
        GetRepositoryId(ref repData),
        name,
        serverSettings.GetFullServer(),
        new Guid(repData.Guid),
        ownerSeid);
    }

    static RepositoryInfo BuildDeletedRepositoryInfo(
        ref DeletedRepositoryRow repData, string name, ThreadSafeBidirectionalCache<int, SEID> repositoriesSeidCache) {
      // Mirrors BuildRepositoryInfo for rows read from the deleted-repositories file.
      if (DeletedRepositoryRow.IsEmpty(ref repData))
        return null;

      SEID ownerSeid;

      if (!repositoriesSeidCache.TryGetDirect(repData.OwnerId, out ownerSeid))
        ownerSeid = null;

      ServerSettings serverSettings = ServerSettings.Get();

      // Marking the name as deleted for upper layers
      string deletedRepositoryName = "__DELETED__" + name;

      return new RepositoryInfo(
        GetRepositoryId(ref repData),
        deletedRepositoryName,
        serverSettings.GetFullServer(),
        new Guid(repData.Guid),
        ownerSeid);
    }

    static RepositoryRow GetModule(uint orgId, Module module, StorageFiles storageFiles) {
      // First finds the root repository by its plain name; an empty result ends the search.
      RepositoryRow repo = RepositoryReader.ReadFirst(
        new FindByRepositoryName(module.RepoName),
        storageFiles.GetRepositoriesFile(orgId));

      if (RepositoryRow.IsEmpty(ref repo))
        return repo;

      // Parent module names are searched first in their given order, then the module's own name.
      // Each lookup finds a child of the row found last, keyed by that row's Id and ModuleId.
      // Example: parents [a] and name b finds a under the root, then b under a.
      Queue<string> moduleNamesToSearch = new Queue<string>();

      if (module.ModuleParents != null)
        foreach (string moduleName in module.ModuleParents)
          moduleNamesToSearch.Enqueue(moduleName);

      moduleNamesToSearch.Enqueue(module.ModuleName);

      while (moduleNamesToSearch.Count > 0) {
        repo = RepositoryReader.ReadFirst(
          new FindByRepositoryModuleName(
            repo.Id, repo.ModuleId, moduleNamesToSearch.Dequeue()),
          storageFiles.GetRepositoriesFile(orgId));
        // Any missing level returns the empty row at once, so a partial path never resolves to an
        // ancestor.
        if (RepositoryRow.IsEmpty(ref repo))
          return repo;
      }

      return repo;
    }

    /// <summary>
    /// Groups rows by Id, then within one repository puts a parent right before its direct child.
    /// Example: same Id, x (ModuleId 7) and y (ModuleId 3, ParentModuleId 7) would order y first by
    /// ModuleId, but since x.ModuleId equals y.ParentModuleId, x sorts first. Rows with no direct
    /// link fall back to ModuleId order.
    /// </summary>
    class RepositoryRowComparer : IComparer<RepositoryRow> {
      int IComparer<RepositoryRow>.Compare(RepositoryRow x, RepositoryRow y) {
        int cmpResult = x.Id.CompareTo(y.Id);

        if (cmpResult != 0)
          return cmpResult;

        cmpResult = x.ModuleId.CompareTo(y.ModuleId);

        if (cmpResult == 0)
          return 0;

        if (x.ModuleId == y.ParentModuleId)
          return -1;


        if (x.ParentModuleId == y.ModuleId)
          return 1;

        return cmpResult;
      }
    }

    /// <summary>
    /// Same ordering as RepositoryRowComparer, applied to deleted rows.
    /// </summary>
    class DeletedRepositoryRowComparer : IComparer<DeletedRepositoryRow> {
      int IComparer<DeletedRepositoryRow>.Compare(DeletedRepositoryRow x, DeletedRepositoryRow y) {
        int cmpResult = x.Id.CompareTo(y.Id);

        if (cmpResult != 0)
          return cmpResult;

        cmpResult = x.ModuleId.CompareTo(y.ModuleId);

        if (cmpResult == 0)
          return 0;

        if (x.ModuleId == y.ParentModuleId)
          return -1;

        if (x.ParentModuleId == y.ModuleId)
          return 1;

        return cmpResult;
      }
    }

    StorageFiles mStorageFiles;
    ISequences mSequences;
    SeidCache mSeidCache;

    /// <summary>
    /// Gives the current organization id through Organizations.GetOrganizationId, which every
    /// interface method calls first.
    /// </summary>
    IGetOrganizationId mGetOrganizationId;

    static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
  }
}
