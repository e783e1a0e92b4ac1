/*
 * Emulates a fixed set of SQL UPDATE statements on file-based repository storage.
 * ExecuteRepositoryQuery trims the text and tests it against each regex pattern in turn. The first
 * match hands its named capture groups to a handler, which parses them, has a writer rewrite the
 * matching records in one storage file of the given organization and repository, and then clears
 * the caches that could still hold old values. Every handler returns null instead of a DataSet,
 * and text matching no pattern raises NotSupportedException.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using Codice.CM.Common;
using Codice.CM.Data;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal static class QueryExecutor
    {
        /// <summary>
        /// Dispatches one statement. The patterns differ in table, SET column or WHERE shape, so at
        /// most one can match, and the order of the checks does not change the result.
        /// </summary>
        internal static DataSet ExecuteRepositoryQuery(
            uint orgId,
            RepId repId,
            string query,
            StorageFiles storageFiles,
            SeidActivator seidActivator,
            SeidCache seidCache,
            TreeCache treeCache,
            AclIdCache aclIdCache)
        {
            // The patterns are anchored with ^ and $, so without trimming, a leading or trailing
            // space would make a valid statement fall through to the exception.
            query = query.Trim();

            // Check if the query is a revision Changeset update
            if (TryMatchQuery(query,
                    UPDATE_REVISION_CHANGESET_QUERY,
                    out GroupCollection queryParams))
            {
                return UpdateRevisionChangeset(
                    orgId,
                    repId,
                    queryParams,
                    storageFiles,
                    treeCache);
            }

            // Check if the query is a branch Changeset update
            if (TryMatchQuery(query,
                    UPDATE_BRANCH_CHANGESET_QUERY,
                    out queryParams))
            {
                return UpdateBranchChangeset(
                    orgId,
                    repId,
                    queryParams,
                    storageFiles,
                    treeCache);
            }

            // Check if the query is a Changeset's Changeset update
            if (TryMatchQuery(query,
                    UPDATE_CHANGESET_CHANGESETID_QUERY,
                    out queryParams))
            {
                return UpdateChangesetChangesetId(
                    orgId,
                    repId,
                    queryParams,
                    storageFiles,
                    treeCache);
            }

            // Check if the query is a Changeset's parent update
            if (TryMatchQuery(query,
                    UPDATE_CHANGESET_PARENT_QUERY,
                    out queryParams))
            {
                return UpdateChangesetParent(
                    orgId,
                    repId,
                    queryParams,
                    storageFiles);
            }

            // Check if the query is a revision type update
            if (TryMatchQuery(query,
                    UPDATE_REVISION_TYPE_QUERY,
                    out queryParams))
            {
                return UpdateRevisionType(
                    orgId,
                    repId,
                    queryParams,
                    storageFiles,
                    treeCache);
            }

            // Check if the query is a Changeset's objectId update
            if (TryMatchQuery(query,
                    UPDATE_CHANGESET_OBJID_BY_CSETID_QUERY,
                    out queryParams))
            {
                return UpdateChangesetObjectId(
                    orgId,
                    repId,
                    queryParams,
                    storageFiles,
                    treeCache,
                    aclIdCache);
            }

            // Check if the query is a Changeset's guid update
            if (TryMatchQuery(query,
                    UPDATE_CHANGESET_GUID_BY_CSET_OBJID_QUERY,
                    out queryParams))
            {
                return UpdateChangesetGuid(
                    orgId,
                    repId,
                    queryParams,
                    storageFiles,
                    treeCache,
                    aclIdCache);
            }

            // Check if the query is a seid data update
            if (TryMatchQuery(query,
                    UPDATE_ALL_SEID_DATA_QUERY,
                    out queryParams))
            {
                return UpdateAllSeidData(
                    orgId,
                    repId,
                    queryParams,
                    storageFiles,
                    seidActivator,
                    seidCache);
            }

            // Check if the query is a single seid data update
            if (TryMatchQuery(query,
                    UPDATE_SINGLE_SEID_DATA_QUERY,
                    out queryParams))
            {
                return UpdateSingleSeidData(
                    orgId,
                    repId,
                    queryParams,
                    storageFiles,
                    seidActivator,
                    seidCache);
            }

            // Check if the query is a single seid activation update
            if (TryMatchQuery(query,
                    UPDATE_SINGLE_SEID_ACTIVATION_QUERY,
                    out queryParams))
            {
                return UpdateSingleSeidActivation(
                    orgId,
                    repId,
                    queryParams,
                    storageFiles,
                    seidActivator,
                    seidCache);
            }

            // Reached for any unrecognised text, including a supported statement written with
            // different spacing, since matching ignores case but not whitespace.
            throw new NotSupportedException(
                "This backend does not support custom SQL queries");
        }

        /// <summary>
        /// Moves revisions from one changeset to another. For "UPDATE revision SET fidchangeset=12
        /// where fidchangeset=7", the revision records selected for changeset 7 are rewritten to 12
        /// in the revisions data file.
        /// </summary>
        static DataSet UpdateRevisionChangeset(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            TreeCache treeCache)
        {
            // The group values are digit-only, but int.Parse still throws OverflowException for
            // numbers beyond int.MaxValue, and that happens before the writer is called.
            RevisionWriter.UpdateChangeset(
                new FindByRevisionChangesetId(
                    int.Parse(queryParams[OLD_CSET_GROUP_NAME].Value)),
                int.Parse(queryParams[NEW_CSET_GROUP_NAME].Value),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));
            // The tree cache is cleared only when one exists for this repository; if none is
            // cached, there is nothing stale to drop.
            if (treeCache.TryGetRepositoryTreeCacheToUpdate(orgId, repId,
                out RepositoryTreeCache repLevelTreeCache))
                repLevelTreeCache.Clear();
            // Null stands for "no result set", so callers get no count of updated rows.
            return null;
        }

        /// <summary>
        /// Same flow as UpdateRevisionChangeset, applied to the branch changeset id in the branches
        /// file.
        /// </summary>
        static DataSet UpdateBranchChangeset(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            TreeCache treeCache)
        {
            BranchWriter.UpdateBranchHeads(
                new FindByBranchChangesetId(
                    int.Parse(queryParams[OLD_CSET_GROUP_NAME].Value)),
                int.Parse(queryParams[NEW_CSET_GROUP_NAME].Value),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));
            if (treeCache.TryGetRepositoryTreeCacheToUpdate(orgId, repId,
                out RepositoryTreeCache repLevelTreeCache))
                repLevelTreeCache.Clear();
            return null;
        }

        /// <summary>
        /// Same flow for the changeset records' own ids in the changesets file. The parent, object
        /// id and GUID handlers below write to this same file.
        /// </summary>
        static DataSet UpdateChangesetChangesetId(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            TreeCache treeCache)
        {
            ChangesetWriter.UpdateChangesetIds(
                new FindByChangesetId(
                    int.Parse(queryParams[OLD_CSET_GROUP_NAME].Value)),
                int.Parse(queryParams[NEW_CSET_GROUP_NAME].Value),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
            if (treeCache.TryGetRepositoryTreeCacheToUpdate(orgId, repId,
                out RepositoryTreeCache repLevelTreeCache))
                repLevelTreeCache.Clear();
            return null;
        }

        /// <summary>
        /// Keyed by changeset id, but it sets the object id. The pattern allows that id to be
        /// negative ("-?"), and int.Parse accepts the leading minus.
        /// </summary>
        static DataSet UpdateChangesetObjectId(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            TreeCache treeCache,
            AclIdCache aclIdCache)
        {
            ChangesetWriter.UpdateChangesetObjectIds(
                new FindByChangesetId(
                    int.Parse(queryParams[OLD_CSET_GROUP_NAME].Value)),
                int.Parse(queryParams[NEW_OBJID_GROUP_NAME].Value),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
            if (treeCache.TryGetRepositoryTreeCacheToUpdate(orgId, repId,
                out RepositoryTreeCache repLevelTreeCache))
                repLevelTreeCache.Clear();
            // Besides the tree cache, this handler and UpdateChangesetGuid also clear the
            // repository's ACL id cache; the other changeset handlers do not.
            aclIdCache.ClearRepositoryCache(orgId, repId);
            return null;
        }

        static DataSet UpdateChangesetGuid(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            TreeCache treeCache,
            AclIdCache aclIdCache)
        {
            // The GUID is built from two signed 64-bit halves, high then low, and either may be
            // negative. The pattern selects the record by object id, not by changeset id.
            Guid newGuid = GUIDStorer.GuidFromLongs(
                long.Parse(queryParams[NEW_GUIDHIGH_GROUP_NAME].Value),
                long.Parse(queryParams[NEW_GUIDLOW_GROUP_NAME].Value));
            ChangesetWriter.UpdateChangesetGuids(
                new FindByChangesetObjectId(
                    int.Parse(queryParams[OLD_OBJID_GROUP_NAME].Value)),
                newGuid,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
            if (treeCache.TryGetRepositoryTreeCacheToUpdate(orgId, repId,
                out RepositoryTreeCache repLevelTreeCache))
                repLevelTreeCache.Clear();
            aclIdCache.ClearRepositoryCache(orgId, repId);
            return null;
        }

        /// <summary>
        /// Takes no cache arguments, so after parent ids are rewritten, no tree, ACL id or seid
        /// cache is cleared.
        /// </summary>
        static DataSet UpdateChangesetParent(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles)
        {
            // For example, "UPDATE changeset SET iparentid=5 where iparentid=4" repoints records
            // with parent 4 to parent 5.
            ChangesetWriter.UpdateChangesetParents(
                new FindByChangesetParentId(
                    int.Parse(queryParams[OLD_PARENT_GROUP_NAME].Value), true),
                int.Parse(queryParams[NEW_PARENT_GROUP_NAME].Value),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
            return null;
        }

        static DataSet UpdateRevisionType(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            TreeCache treeCache)
        {
            // Revision types are parsed as short, so a value above 32767 in either group throws
            // OverflowException even though the pattern accepts it.
            RevisionWriter.UpdateType(
                new FindByRevisionType(
                    short.Parse(queryParams[OLD_REVISION_TYPE_GROUP_NAME].Value)),
                short.Parse(queryParams[NEW_REVISION_TYPE_GROUP_NAME].Value),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));
            if (treeCache.TryGetRepositoryTreeCacheToUpdate(orgId, repId,
                out RepositoryTreeCache repLevelTreeCache))
                repLevelTreeCache.Clear();
            return null;
        }

        /// <summary>
        /// Writes the captured code into the repository's seid file, then resets the seid cache and
        /// the activator so later reads come from the file.
        /// </summary>
        static DataSet UpdateAllSeidData(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            SeidActivator seidActivator,
            SeidCache seidCache)
        {
            SeidWriter.UpdateAllSeidsForTesting(
                queryParams[NEW_SEID_DATA_GROUP_NAME].Value,
                storageFiles.GetRepositorySeidFile(orgId, repId));
            seidCache.ClearRepositoryCache(orgId, repId);
            // The activator is cleared as a whole, not per repository as seidCache is above.
            seidActivator.Clear();
            return null;
        }

        static DataSet UpdateSingleSeidData(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            SeidActivator seidActivator,
            SeidCache seidCache)
        {
            // Old and new codes are used as captured, without their quotes. Neither value can
            // contain a quote, because the groups exclude "'".
            SeidWriter.UpdateSingleDataForTesting(
                queryParams[OLD_SEID_DATA_GROUP_NAME].Value,
                queryParams[NEW_SEID_DATA_GROUP_NAME].Value,
                storageFiles.GetRepositorySeidFile(orgId, repId));
            seidCache.ClearRepositoryCache(orgId, repId);
            seidActivator.Clear();
            return null;
        }

        /// <summary>
        /// Looks up the old code first to get its row's offset, then writes only the activation
        /// flag at that offset.
        /// </summary>
        static DataSet UpdateSingleSeidActivation(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            SeidActivator seidActivator,
            SeidCache seidCache)
        {
            // extract existing offset
            Serializers.SeidRow input;
            long offset = SeidReader.ReadOffset(
                    new FindBySeidData(
                        queryParams[OLD_SEID_DATA_GROUP_NAME].Value,
                        false),
                    out input,
                    storageFiles.GetRepositorySeidFile(orgId, repId));
            // ReadOffset returns -1 when no row matches. In that case the method returns without
            // writing anything or clearing any cache.
            if (offset == -1) return null;

            SeidWriter.UpdateActivationStatus(
                queryParams[SEID_ACTIVATION_STATUS_GROUP_NAME].Value == "T",
                offset,
                storageFiles.GetRepositorySeidFile(orgId, repId));
            seidCache.ClearRepositoryCache(orgId, repId);
            seidActivator.Clear();
            return null;
        }

        /// <summary>
        /// Compiles the pattern with IgnoreCase, so keywords, table names and column names match in
        /// any casing, while spacing must match exactly.
        /// </summary>
        static bool TryMatchQuery(
            string query,
            string queryPattern,
            out GroupCollection queryParams)
        {
            var regex = new Regex(
                queryPattern,
                RegexOptions.IgnoreCase);

            var matchResult = regex.Match(query);
            if (!matchResult.Success)
            {
                // The out parameter must be set on every path; callers read it only after a true
                // result.
                queryParams = null;
                return false;
            }

            // The handlers read captures from this collection by group name.
            queryParams = matchResult.Groups;
            return true;
        }

        /// <summary>
        /// Each pattern captures the new value from SET and the old value from WHERE. For example,
        /// "update revision set fidchangeset=12 where fidchangeset=7" yields new_cset "12" and
        /// old_cset "7".
        /// </summary>
        const string UPDATE_REVISION_CHANGESET_QUERY =
            @"^UPDATE revision SET fidchangeset=(?<new_cset>[0-9]+) where fidchangeset=(?<old_cset>[0-9]+)$";
        const string UPDATE_BRANCH_CHANGESET_QUERY =
            @"^UPDATE branch SET ichangesetid=(?<new_cset>[0-9]+) where ichangesetid=(?<old_cset>[0-9]+)$";
        const string UPDATE_CHANGESET_CHANGESETID_QUERY =
            @"^UPDATE changeset SET ichangesetid=(?<new_cset>[0-9]+) where ichangesetid=(?<old_cset>[0-9]+)$";
        /// <summary>
        /// Shared by the revision, branch and changeset-id patterns; old_cset is also used by the
        /// object id pattern.
        /// </summary>
        const string NEW_CSET_GROUP_NAME = "new_cset";
        const string OLD_CSET_GROUP_NAME = "old_cset";

        const string UPDATE_CHANGESET_PARENT_QUERY =
            @"^UPDATE changeset SET iparentid=(?<new_parentid>[0-9]+) where iparentid=(?<old_parentid>[0-9]+)$";
        const string NEW_PARENT_GROUP_NAME = "new_parentid";
        const string OLD_PARENT_GROUP_NAME = "old_parentid";

        const string UPDATE_CHANGESET_OBJID_BY_CSETID_QUERY =
            @"^UPDATE changeset SET iobjid=(?<new_objid>-?[0-9]+) where ichangesetid=(?<old_cset>[0-9]+)$";
        const string NEW_OBJID_GROUP_NAME = "new_objid";

        /// <summary>
        /// The only pattern with a comma-separated SET. IgnoreCase makes its uppercase WHERE
        /// irrelevant, but the ", " spacing is required.
        /// </summary>
        const string UPDATE_CHANGESET_GUID_BY_CSET_OBJID_QUERY =
            @"^UPDATE object SET iguidhigh=(?<new_guidhigh>-?[0-9]+), iguidlow=(?<new_guidlow>-?[0-9]+) WHERE iobjid=(?<old_objid>[0-9]+)$";
        const string NEW_GUIDHIGH_GROUP_NAME = "new_guidhigh";
        const string NEW_GUIDLOW_GROUP_NAME = "new_guidlow";
        const string OLD_OBJID_GROUP_NAME = "old_objid";

        /// <summary>
        /// Unlike the single-row pattern below, this one requires spaces around "=" and has no
        /// WHERE clause, which keeps the two from matching the same text.
        /// </summary>
        const string UPDATE_ALL_SEID_DATA_QUERY =
            @"^update seid set scode = '(?<new_seid>[^']*)'$";
        const string UPDATE_SINGLE_SEID_DATA_QUERY =
            @"^update seid set scode='(?<new_seid>[^']*)' where scode='(?<old_seid>[^']*)'$";
        /// <summary>
        /// Only T or F, in either case, can be captured as the activation value.
        /// </summary>
        const string UPDATE_SINGLE_SEID_ACTIVATION_QUERY =
            @"^update seid set sactive='(?<new_active>T|F)' where scode='(?<old_seid>[^']*)'$";
        const string NEW_SEID_DATA_GROUP_NAME = "new_seid";
        const string OLD_SEID_DATA_GROUP_NAME = "old_seid";
        const string SEID_ACTIVATION_STATUS_GROUP_NAME = "new_active";

        /// <summary>
        /// Type values are digit-only, so a negative type cannot be expressed.
        /// </summary>
        const string UPDATE_REVISION_TYPE_QUERY =
            @"^update revision set itype=(?<new_revtype>[0-9]+) where itype=(?<old_revtype>[0-9]+)$";
        const string NEW_REVISION_TYPE_GROUP_NAME = "new_revtype";
        const string OLD_REVISION_TYPE_GROUP_NAME = "old_revtype";
    }
}
