/*
 * Fetches changeset trees for replication and then makes sure each replicated revision carries a
 * GUID. The tree fetch uses the cloud fetcher when the server is configured as Cloud1 and a
 * database fetcher otherwise. GUIDs are then filled into the dictionary returned by the tree
 * replicator. A missing GUID is looked up in the local tree cache first. The rest are queried from
 * the database in one batch and written back to that cache.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Data.Replication;
using Codice.CM.Data.TreeReader.Cache.Local;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Data.Cloud;
using Codice.CM.Data.Security;
using Codice.CM.Server.Cloud;

namespace Codice.CM.Data.Replication
{
    internal class ChangesetTreeReplicator : IBackendTreesFetcher
    {
        internal ChangesetTreeReplicator(DataConnection dataConnection,
                SqlDataQuery dataQuery, RepositorySeidCache repositorySeidCache)
        {
            mDataConn = dataConnection;
            mDataQuery = dataQuery;
            mRepositorySeidCache = repositorySeidCache;
        }

        void IBackendTreesFetcher.FetchChangesetTrees(
                RepId repId,
                List<ChangesetInfo> csets,
                ITreeRevisionsReplicator treeReplicator,
                PackageWriter packageWriter,
                long baseChangeset)
        {
            // Order matters: GUIDs are resolved from treeReplicator's revisions only after the
            // trees have been processed with it.
            ProcessChangesTrees(repId, csets, treeReplicator, packageWriter, baseChangeset);

            ResolveGuidForRevisions(repId, treeReplicator.GetReplicatedRevisions());
        }

        void ProcessChangesTrees(
                RepId repId,
                List<ChangesetInfo> csets,
                ITreeRevisionsReplicator treeReplicator,
                PackageWriter packageWriter,
                long baseChangeset)
        {
            // The Cloud1 path returns here without building a DbChangesetTreeFetcher or reading a
            // base tree.
            if (ServerConf.Get().IsCloud1())
            {
                CloudChangesetTreeFetcher.ProcessChangesetTrees(repId, csets, baseChangeset,
                    mDataConn, packageWriter, treeReplicator, mRepositorySeidCache);
                return;
            }

            DbChangesetTreeFetcher fetcher = new DbChangesetTreeFetcher(
                mDataConn,
                mDataQuery,
                packageWriter,
                treeReplicator);

            // -1 means there is no base changeset. Otherwise the fetcher is seeded with the base
            // changeset's tree from root "/" before the changesets are processed.
            if (baseChangeset != -1L)
            {
                TreeNode baseTree = mDataQuery.GetChangesetTree(repId, baseChangeset, false, "/");
                fetcher.Init(baseTree);
            }

            fetcher.ProcessChangesetTrees(repId, csets, mRepositorySeidCache);
        }

        void ResolveGuidForRevisions(RepId repId,
            Dictionary<long, ReplicatedObjectInfoPusher> replicatedDictionary)
        {
            mLog.Debug("Resolving revision GUIDs");

            // The lock is static, so GUID resolution runs one at a time across all instances and
            // repositories.
            lock (mGuidResolutionLock)
            {
                List<long> revisionIdsNoGuid = new List<long>();
                List<ReplicatedObjectInfoPusher> revisionNoGuid = new List<ReplicatedObjectInfoPusher>();
                // Cloud1 has no local tree cache, so every GUID still missing goes to the database
                // query.
                TreeLocalCache cache = ServerConf.Get().IsCloud1() ? null : TreeLocalCache.Get(mDataConn.Config, repId);
                // Values are copied into a list because SetGuidForReplicatedObject writes into
                // replicatedDictionary during the loop.
                List<ReplicatedObjectInfoPusher> values = new List<ReplicatedObjectInfoPusher>(replicatedDictionary.Values);
                foreach (ReplicatedObjectInfoPusher obj in values)
                {
                    if (obj.GUID != Guid.Empty)
                        continue;

                    if (cache != null)
                    {
                        Guid guid = cache.GetRevisionGuid(obj.ObjectId);
                        if (guid != Guid.Empty)
                        {
                            SetGuidForReplicatedObject(obj, guid, replicatedDictionary);
                            continue;
                        }
                    }

                    revisionNoGuid.Add(obj);
                    revisionIdsNoGuid.Add(obj.ObjectId);
                }

                // Returns here when every GUID was already set or found in the cache.
                if (revisionIdsNoGuid.Count == 0)
                    return;

                Guid[] guids =
                    mDataQuery.GetRevisionGuidsFromRevisionIds(repId, revisionIdsNoGuid.ToArray());

                // revisionNoGuid and revisionIdsNoGuid are filled in step, and guids is read by
                // the same index. For example, ids [10, 12] take guids[0] for 10 and guids[1] for
                // 12.
                for (int i = 0; i < revisionNoGuid.Count; i++)
                {
                    Guid guid = guids[i];
                    // An empty GUID from the database aborts the rest of the batch with
                    // OBJECT_WITHOUT_GUID and that revision id. GUIDs set earlier in the loop stay
                    // set.
                    if (guid == Guid.Empty)
                        throw new CmException("OBJECT_WITHOUT_GUID", revisionIdsNoGuid[i]);

                    SetGuidForReplicatedObject(revisionNoGuid[i], guid, replicatedDictionary);

                    // Caching the GUID lets later resolutions for this repository skip the
                    // database query.
                    if (cache != null)
                        cache.SetRevisionGuid(revisionIdsNoGuid[i], guid);
                }
            }
        }

        /// <summary>
        /// Sets the GUID on the object and stores it back under its ObjectId key.
        /// </summary>
        void SetGuidForReplicatedObject(ReplicatedObjectInfoPusher obj, Guid guid,
            Dictionary<long, ReplicatedObjectInfoPusher> replicatedDictionary)
        {
            obj.GUID = guid;
            replicatedDictionary[obj.ObjectId] = obj;
        }

        static object mGuidResolutionLock = new object();

        DataConnection mDataConn;
        SqlDataQuery mDataQuery;
        Security.RepositorySeidCache mRepositorySeidCache;

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("Replication");
    }
}
