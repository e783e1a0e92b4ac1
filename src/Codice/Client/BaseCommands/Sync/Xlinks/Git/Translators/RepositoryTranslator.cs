/*
 * Converts between changeset GUIDs of one xlinked repository and Git commit SHAs. Build must be
 * used because the private constructor leaves the repository info, item handler and read-only
 * changeset storage unset until Initialize fills them. Commit lookups go through that repository's
 * "git" changeset storage, and changeset details come through the item handler of its server. Each
 * successful translation is cached in two dictionaries, one per direction, so repeats skip the
 * storage and server calls.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Common;
using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators
{
    internal class RepositoryTranslator : IRepositoryTranslator
    {
        public GitRepositoryMapping Mapping
        {
            get { return mMapping; }
        }

        internal static RepositoryTranslator Build(GitRepositoryMapping mapping)
        {
            RepositoryTranslator result = new RepositoryTranslator(mapping);
            result.Initialize();
            return result;
        }

        /// <summary>
        /// The cache is checked first; then the changeset is found by GUID and its id is mapped to
        /// a commit in storage. An id of 0 is the skip marker from GetChangesetInfo and returns
        /// null without caching. A changeset with no stored commit logs a warning and throws.
        /// </summary>
        public string GetChangesetCommit(Guid csetGuid, string rootRepName, long rootCset)
        {
            string commit;

            if (mCommitByCset.TryGetValue(csetGuid, out commit))
                return commit;

            ChangesetInfo csetInfo = GetChangesetInfo(csetGuid, rootRepName, rootCset);

            if (csetInfo.ChangesetId == 0)
                return null;

            commit = mReadonlyChangesetStorage.GetForeignRevision(csetInfo.ChangesetId);

            if (ForeignRevision.IsNullOrEmpty(commit))
            {
                mLog.WarnFormat(
                    "The sha of the cs:{0}@{1} cannot be calculated because the mapping of the cs:{2} of the xlinked repository '{3}' was not calculated yet.",
                    rootCset,
                    rootRepName,
                    csetInfo.ChangesetId,
                    mMapping.PlasticRepository);

                throw new CmClientException(
                    "BISYNC_MISSING_XLINKED_CSET",
                    csetGuid,
                    mMapping.PlasticRepository);
            }

            AddTranslation(csetGuid, commit);
            return commit;
        }

        public Guid GetCommitChangeset(string commit)
        {
            Guid csetGuid;

            if (mCsetByCommit.TryGetValue(commit, out csetGuid))
                return csetGuid;

            // A negative id means no changeset of this repository is stored for the commit, and
            // the call throws.
            long csetId = mReadonlyChangesetStorage.GetChangesetId(commit);

            if (csetId < 0)
                throw new CmClientException(
                    "BISYNC_MISSING_SUBMODULE_TARGET",
                    commit,
                    mMapping.GitRepository.Url);

            csetGuid = GetChangesetGuid(csetId);

            AddTranslation(csetGuid, commit);
            return csetGuid;
        }

        RepositoryTranslator(GitRepositoryMapping mapping)
        {
            mMapping = mapping;
        }

        /// <summary>
        /// Indexer assignment, so re-adding a pair overwrites the old entry instead of throwing.
        /// </summary>
        void AddTranslation(Guid csetGuid, string commit)
        {
            mCommitByCset[csetGuid] = commit;
            mCsetByCommit[commit] = csetGuid;
        }

        /// <summary>
        /// When the changeset is not found, the mapping's bSkipUnresolvedXlinks decides the
        /// outcome. If it is set, a ChangesetInfo with id 0 comes back as a skip marker; if not,
        /// CHANGESET_DOESNTEXIST is thrown.
        /// </summary>
        ChangesetInfo GetChangesetInfo(Guid csetGuid, string rootRepName, long rootCset)
        {
            ChangesetInfo result = mItemHandler.GetChangesetInfo(mRepInfo.Id, csetGuid);

            if (result != null)
                return result;

            mLog.WarnFormat(
                "The sha of the cs:{0}@{1} cannot be calculated because the cs:{2} of the xlinked repository '{3}' was not replicated yet.",
                rootCset,
                rootRepName,
                csetGuid,
                mMapping.PlasticRepository);

            if (mMapping.bSkipUnresolvedXlinks)
            {
                mLog.WarnFormat(
                    "The xlink entry will be ignored because the skip xlink flag was enabled.");

                result = new ChangesetInfo();
                result.ChangesetId = 0;
                return result;
            }

            throw new CmException(
                "CHANGESET_DOESNTEXIST",
                string.Format("{0}@{1}", csetGuid, mMapping.PlasticRepository));
        }

        Guid GetChangesetGuid(long csetId)
        {
            ChangesetInfo csetGuid = mItemHandler.GetChangesetInfo(mRepInfo.Id, csetId);

            // A missing changeset or an empty GUID throws rather than returning a GUID.
            if (csetGuid == null || csetGuid.GUID == Guid.Empty)
                throw new CmException(
                    "SOT_SPEC_DOES_NOT_EXIST",
                    string.Format("cs:{0}@{1}", csetId, mMapping.PlasticRepository));

            return csetGuid.GUID;
        }

        /// <summary>
        /// Resolves the mapping's repository, then the item handler of its server and its read-only
        /// Git changeset storage; every lookup above depends on all three.
        /// </summary>
        void Initialize()
        {
            mRepInfo = RepositorySpecResolverProvider.Get().GetRepInfo(
                mMapping.PlasticRepository);

            mItemHandler = CmConnection.Get().GetItemHandler(mRepInfo.Server);

            mReadonlyChangesetStorage = SyncStorage.GetReadonlyChangesetStorage(
                    "git",
                    mRepInfo.GUID);
        }

        /// <summary>
        /// Kept in step by AddTranslation and never pruned, so cached pairs last as long as the
        /// translator.
        /// </summary>
        Dictionary<Guid, string> mCommitByCset = new Dictionary<Guid, string>();
        Dictionary<string, Guid> mCsetByCommit = new Dictionary<string, Guid>();

        GitRepositoryMapping mMapping;

        RepositoryInfo mRepInfo;
        IItemHandler mItemHandler;

        IReadonlyChangesetStorage mReadonlyChangesetStorage;

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }
}
