/*
 * Keeps an in-memory index of repositories and their nested modules, used to answer lookups by id
 * or by slash-separated full name without querying the database. Each record is indexed twice: a
 * dictionary keyed by RepId, and a tree of name-keyed nodes whose root's children are top-level
 * repositories and whose deeper levels are modules. Both indexes hold the same Repository objects,
 * and every public method takes one lock, so updates show up in both. Callers fill the cache in
 * bulk with AddAllRepositories, which also marks it initialized until Clear resets it. Lookups
 * hand out copies, while UpdateOwner and Rename change what is stored.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public class RepositoryCache : IBaseCache
    {
        /// <summary>
        /// Both factories return a standalone instance that is not registered with CacheManager, so
        /// filling it leaves the shared instance from Get untouched.
        /// </summary>
        public static RepositoryCache CreateRepositoryCacheForTesting() {
            return new RepositoryCache();
        }

        public static RepositoryCache CreateRepositoryCacheToBuildARepInfoList() {
            return new RepositoryCache();
        }

        /// <summary>
        /// Guards every field below. C# locks are reentrant, so methods that call
        /// FindRepositoryById or AddRepository while already holding it do not deadlock.
        /// </summary>
        object mLock = new object();
        /// <summary>
        /// Set by AddAllRepositories and cleared by Clear; IsInitialized reports it so callers know
        /// whether a bulk load is still needed.
        /// </summary>
        bool mbAllLoaded = false;

        /// <summary>
        /// Id index; holds the same Repository instances as the tree nodes.
        /// </summary>
        Dictionary<RepId, Repository> mRepsById = new Dictionary<RepId, Repository>();
        /// <summary>
        /// Name index; the root carries no repository, and each child level is keyed by the plain
        /// name of that repository or module.
        /// </summary>
        RepoTreeNode mRepoTreeRoot;

        /// <summary>
        /// The root's Modules dictionary is created here and only ever cleared, never replaced,
        /// because FindByName and AddRepository read it without a null check.
        /// </summary>
        RepositoryCache() {
            mRepoTreeRoot = new RepoTreeNode();
            mRepoTreeRoot.Repository = null;
            mRepoTreeRoot.Modules = new Dictionary<string, RepoTreeNode>();
        }

        public string GetName() {
            return "RepositoryCache";
        }

        public CacheCount GetCount() {
            lock (mLock) {
                return new CacheCount(mRepsById.Count);
            }
        }

        /// <summary>
        /// Besides emptying both indexes, resets the loaded flag, so the next caller that checks
        /// IsInitialized loads everything again.
        /// </summary>
        public void Clear() {
            mLog.Info("Clearing Repository cache.");

            lock (mLock) {
                mbAllLoaded = false;
                mRepsById.Clear();
                mRepoTreeRoot.Modules.Clear();
            }
        }

        /// <summary>
        /// Modules stays null on a node until AddModule or Rename attaches a child to it, so code
        /// that walks the tree checks for null.
        /// </summary>
        class RepoTreeNode {
            internal Repository Repository;
            internal Dictionary<string, RepoTreeNode> Modules;
        }

        static readonly int REPOSITORY_CACHE_NAME = CacheManager.GetNextCacheId();
        static readonly ILog mLog = LogManager.GetLogger("Repository");

        /// <summary>
        /// Returns the shared instance registered with CacheManager under a fixed id, creating and
        /// registering one when none is there yet.
        /// </summary>
        internal static RepositoryCache Get()
        {
            RepositoryCache cache = (RepositoryCache)CacheManager.Get(
                REPOSITORY_CACHE_NAME);

            if (cache == null) {
                cache = new RepositoryCache();

                // Keeps the instance that CacheManager.Add returns rather than the local one.
                cache = (RepositoryCache)CacheManager.Add(
                    REPOSITORY_CACHE_NAME, cache);
            }

            return cache;
        }

        public Repository FindRepositoryByName(string name)
        {
            lock(mLock)
            {
                RepoTreeNode node = FindByName(mRepoTreeRoot, name);

                if (node == null)
                    return null;

                // Returns a copy, so a caller changing the result does not alter the cached
                // record.
                return CloneRepo(node.Repository);
            }
        }

        public Repository FindRepositoryById(RepId repId)
        {
            lock(mLock)
            {
                Repository repository;
                if (mRepsById.TryGetValue(repId, out repository))
                    return CloneRepo(repository);

                return null;
            }
        }

        /// <summary>
        /// Changes the stored object in place; since both indexes point to it, later lookups by id
        /// or by name see the new owner. Unknown ids are ignored.
        /// </summary>
        public void UpdateOwner(RepId repId, SEID owner)
        {
            lock(mLock)
            {
                Repository rep;
                if (!mRepsById.TryGetValue(repId, out rep))
                    return;

                rep.Owner = owner;
            }
        }

        /// <summary>
        /// Replaces the record for repId with newRep and moves its tree node, with its whole
        /// subtree, under the new name and, for a module, possibly a new parent. Unknown ids are
        /// ignored.
        /// </summary>
        public void Rename(RepId repId, Repository newRep, string newFullName)
        {
            lock(mLock)
            {
                Repository rep;
                if (!mRepsById.TryGetValue(repId, out rep))
                    return;

                RepoTreeNode parent = mRepoTreeRoot;
                RepoTreeNode newParent = parent;

                if (repId.IsModule())
                {
                    // The current parent is found by id under the same repository ObjId and then
                    // located in the tree by its full name.
                    Repository parentRep = FindRepositoryById(
                        new RepId(repId.Id, rep.ParentModuleId));

                    parent = FindByName(mRepoTreeRoot, GetFullRepoName(parentRep));
                    newParent = parent;

                    // A changed ParentModuleId means the module moves; the destination node comes
                    // from the parent part of newFullName, which must already be in the tree.
                    if (newRep.ParentModuleId != parentRep.ModuleId) {
                        Module newModule = Module.FromString(newFullName);
                        newParent = FindByName(mRepoTreeRoot, newModule.GetParentRepo());
                    }
                }

                // Detaching and reattaching the same node keeps its children, so modules below a
                // renamed node resolve under the new path without being touched. A name already
                // taken under the new parent makes Add throw.
                RepoTreeNode node = parent.Modules[rep.Name];
                parent.Modules.Remove(rep.Name);

                if (newParent.Modules == null)
                    newParent.Modules = new Dictionary<string, RepoTreeNode>();

                node.Repository = newRep;
                newParent.Modules.Add(newRep.Name, node);

                // Remove then Add replaces the id entry so it points at newRep instead of the old
                // object.
                mRepsById.Remove(repId);
                mRepsById.Add(repId, newRep);
            }
        }

        /// <summary>
        /// Removes the record and its whole module subtree from both indexes; unknown ids are
        /// ignored.
        /// </summary>
        public void DeleteRepository(RepId repId)
        {
            lock(mLock)
            {
                Repository rep;
                if (!mRepsById.TryGetValue(repId, out rep))
                    return;

                RepoTreeNode parent = mRepoTreeRoot;

                if (repId.IsModule())
                {
                    Repository parentRep = FindRepositoryById(
                        new RepId(repId.Id, rep.ParentModuleId));

                    parent = FindByName(mRepoTreeRoot, GetFullRepoName(parentRep));
                }

                RepoTreeNode node = parent.Modules[rep.Name];
                parent.Modules.Remove(rep.Name);

                // Walks the detached node recursively so no descendant module is left in the id
                // index.
                RemoveAllModulesFromRepIdCache(mRepsById, node);

                mRepsById.Remove(repId);
            }
        }

        /// <summary>
        /// Adds a top-level repository directly under the root. Null input and an id already
        /// present are ignored.
        /// </summary>
        public void AddRepository(RepId repId, Repository rep)
        {
            lock(mLock)
            {
                if (rep == null)
                    return;

                if (mRepsById.ContainsKey(repId))
                    return;

                mRepsById.Add(repId, rep);

                RepoTreeNode currentRepoTreeRoot = new RepoTreeNode();
                currentRepoTreeRoot.Repository = rep;

                // A different id with a name already present at the top level makes Dictionary.Add
                // throw after the id entry was added.
                mRepoTreeRoot.Modules.Add(rep.Name, currentRepoTreeRoot);
            }
        }

        public void AddModule(RepId repId, Repository rep, Module module)
        {
            lock (mLock)
            {
                mRepsById.Add(repId, rep);

                // The parent's node must already be in the tree, which is why AddAllRepositories
                // adds a module only once its parent is there. Unlike AddRepository, this also
                // throws on a duplicate id.
                RepoTreeNode root = FindByName(mRepoTreeRoot, module.GetParentRepo());

                if (root.Modules == null)
                    root.Modules = new Dictionary<string, RepoTreeNode>();

                RepoTreeNode currentRepoTreeRoot = new RepoTreeNode();
                currentRepoTreeRoot.Repository = rep;
                root.Modules.Add(rep.Name, currentRepoTreeRoot);
            }
        }

        /// <summary>
        /// Builds one RepositoryInfo per cached record, each carrying the full slash-separated name
        /// and the server from ServerSettings.
        /// </summary>
        public List<RepositoryInfo> GetAllRepInfos()
        {
            lock(mLock)
            {
                List<RepositoryInfo> result = new List<RepositoryInfo>();

                foreach(Repository rep in mRepsById.Values)
                {
                    RepId repId = new RepId();
                    repId.Id = (uint)rep.ObjId;
                    repId.ModuleId = rep.ModuleId;

                    // Can be null when a parent record is missing from the id index.
                    string fullname = GetFullRepoName(rep);

                    result.Add(new RepositoryInfo(
                        repId,
                        fullname,
                        ServerSettings.Get().GetFullServer(),
                        rep.GUID,
                        rep.Owner)
                    );
                }

                return result;
            }
        }

        /// <summary>
        /// Used by AddAllRepositories to sort the input before indexing.
        /// </summary>
        public class RepoComparer : IComparer<Repository>
        {
            int IComparer<Repository>.Compare(Repository x, Repository y)
            {
                if (x == y)
                    return 0;

                if (x.ObjId == y.ObjId && x.ModuleId == y.ModuleId)
                    return 0;

                // Orders by ObjId first, so every repository is grouped with its modules. Within a
                // group, records follow ModuleId order.
                if (x.ObjId != y.ObjId)
                    return x.ObjId.CompareTo(y.ObjId);

                return x.ModuleId.CompareTo(y.ModuleId);
            }
        }

        /// <summary>
        /// Replaces all contents with the given list. The flag, clearing and loading all happen
        /// under one lock, so no other caller sees a partly loaded cache. The caller's list is
        /// sorted in place and null entries are skipped.
        /// </summary>
        public void AddAllRepositories(List<Repository> all)
        {
            lock(mLock)
            {
                mbAllLoaded = true;

                mRepsById.Clear();
                mRepoTreeRoot.Modules.Clear();

                all.Sort(new RepoComparer());

                List<Repository> pending = new List<Repository>();

                foreach(Repository rep in all)
                {
                    if (rep == null)
                        continue;

                    RepId repId = new RepId(
                        (uint)rep.ObjId, rep.ModuleId);

                    if (!repId.IsModule())
                    {
                        AddRepository(repId, rep);
                        continue;
                    }

                    // The full name is solved through the id index, so the parent must have been
                    // added earlier; modules whose parent is not there yet are added afterwards.
                    string fullName = GetFullRepoName(rep);
                    if (fullName == null)
                    {
                        pending.Add(rep);
                        continue;
                    }

                    AddModule(repId, rep, Module.FromString(fullName));
                }

                // Retries pending modules until a full pass adds none. Example: repository R,
                // module A whose parent is R, and module B with a lower ModuleId than A whose
                // parent is A. Sorting puts B before A, so B's parent lookup fails and B waits; A
                // is added as R/A; the first retry adds B as R/A/B, and the second pass adds
                // nothing and stops. Modules whose parent never appears stay out of the cache.
                int added;
                do
                {
                    added = 0;
                    for (int i = 0; i < pending.Count; i++)
                    {
                        Repository rep = pending[i];
                        string fullName = GetFullRepoName(rep);
                        if (fullName == null)
                            continue;

                        AddModule(new RepId((uint)rep.ObjId, rep.ModuleId), rep,
                            Module.FromString(fullName));
                        pending.RemoveAt(i);
                        // Steps back after RemoveAt so the element that moved into slot i is not
                        // skipped.
                        i--;
                        added++;
                    }
                } while (added > 0);
            }
        }

        internal bool IsInitialized()
        {
            lock(mLock)
            {
                return mbAllLoaded;
            }
        }

        /// <summary>
        /// Prefixes parent names, found through the id index, until it reaches a record whose
        /// ParentModuleId equals its own ModuleId. Example: B under A under R gives B, then A/B,
        /// then R/A/B. Returns null as soon as any parent is missing.
        /// </summary>
        string GetFullRepoName(Repository rep)
        {
            string result = rep.Name;

            while (rep.ParentModuleId != rep.ModuleId) {
                RepId parentRepId = new RepId((uint)rep.ObjId, rep.ParentModuleId);
                rep = FindRepositoryById(parentRepId);

                if (rep == null)
                    return null;

                result = rep.Name + "/" + result;
            }

            return result;
        }

        /// <summary>
        /// A plain name is matched only among top-level repositories. A module name is split into
        /// repository, intermediate modules and module name, then followed one level per segment;
        /// it returns null if a segment is missing or a node has no children.
        /// </summary>
        static RepoTreeNode FindByName(RepoTreeNode root, string name)
        {
            RepoTreeNode current = null;

            if (!Module.IsModule(name))
            {
                if (!root.Modules.TryGetValue(name, out current))
                    return null;

                return current;
            }

            Module module = Module.FromString(name);

            List<string> pathToSolve = new List<string>();

            pathToSolve.Add(module.RepoName);

            if (module.ModuleParents != null)
                pathToSolve.AddRange(module.ModuleParents);

            pathToSolve.Add(module.ModuleName);

            RepoTreeNode parentOfCurrent = root;
            foreach (string path in pathToSolve)
            {
                if (parentOfCurrent == null || parentOfCurrent.Modules == null)
                    return null;

                if (!parentOfCurrent.Modules.TryGetValue(path, out current))
                    return null;

                parentOfCurrent = current;
            }

            return current;
        }

        /// <summary>
        /// Removes the node's own id, rebuilt from its stored record, then recurses into each
        /// child.
        /// </summary>
        static void RemoveAllModulesFromRepIdCache(
            Dictionary<RepId, Repository> cache,
            RepoTreeNode entry)
        {
            RepId repId = new RepId(
                (uint)entry.Repository.ObjId,
                entry.Repository.ModuleId);

            cache.Remove(repId);

            if (entry.Modules == null)
                return;

            foreach (RepoTreeNode module in entry.Modules.Values)
            {
                RemoveAllModulesFromRepIdCache(cache, module);
            }
        }

        /// <summary>
        /// Copies only the fields listed below into a new Repository; any other field keeps its
        /// default in the copy.
        /// </summary>
        Repository CloneRepo(Repository rep)
        {
            Repository clonedRep = new Repository();
            clonedRep.Name = rep.Name;
            clonedRep.Owner = rep.Owner;
            clonedRep.FIdOwner = rep.FIdOwner;
            clonedRep.ModuleId = rep.ModuleId;
            clonedRep.ParentModuleId = rep.ParentModuleId;
            clonedRep.ObjId = rep.ObjId;
            clonedRep.GUID = rep.GUID;
            clonedRep.FIdReplicationLog = rep.FIdReplicationLog;
            return clonedRep;
        }
    }
}
