/*
 * Static helpers that read or change repository objects through CmConnection. Each helper gets a
 * handler for repInfo.Server and passes repInfo.Id. The query helpers build a Query with only
 * ObjectType set, run it as a simple query and return the rows as a new typed list that callers
 * may change.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class PlasticOperations
    {
        internal static IList<BranchInfo> GetBranches(
            RepositoryInfo repInfo)
        {
            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Branch;

            // The branch query result is used directly as an IList. The other queries return
            // extended-info arrays, whose Data is what gets cast.
            IList branches = CmConnection.Get().GetItemHandler(
                repInfo.Server).ExecuteSimpleQuery(repInfo.Id, query) as IList;

            // Enumerable.Cast throws InvalidCastException if a row is not a BranchInfo, rather
            // than skipping it.
            return Enumerable.Cast<BranchInfo>(branches).ToList();
        }

        internal static IList<MarkerInfo> GetMarkers(
            RepositoryInfo repInfo)
        {
            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Marker;

            MarkerExtendedInfoArray markers = CmConnection.Get().GetItemHandler(
                repInfo.Server).ExecuteSimpleQuery(repInfo.Id, query) as MarkerExtendedInfoArray;

            return Enumerable.Cast<MarkerInfo>(markers.Data).ToList();
        }

        internal static IList<ChangesetInfo> GetChangesets(
            RepositoryInfo repInfo)
        {
            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Changeset;

            ChangesetExtendedInfoArray changesets = CmConnection.Get().GetItemHandler(
                repInfo.Server).ExecuteSimpleQuery(repInfo.Id, query) as ChangesetExtendedInfoArray;

            return Enumerable.Cast<ChangesetInfo>(changesets.Data).ToList();
        }

        internal static IList<RevisionInfo> GetRevisions(
            RepositoryInfo repInfo)
        {
            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Revision;

            RevisionInfoArray revisions = CmConnection.Get().GetItemHandler(
                repInfo.Server).ExecuteSimpleQuery(repInfo.Id, query) as RevisionInfoArray;

            return Enumerable.Cast<RevisionInfo>(revisions.Data).ToList();
        }

        /// <summary>
        /// Asks the branch handler directly for the main branch; no query is built.
        /// </summary>
        internal static BranchInfo GetMainBranch(RepositoryInfo repInfo)
        {
            return CmConnection.Get().GetBranchHandler(repInfo.Server).
                GetMainBranch(repInfo.Id);
        }

        /// <summary>
        /// Loads a single changeset by its numeric id within the repository.
        /// </summary>
        internal static ChangesetInfo LoadChangesetInfoFromCsetId(
            RepositoryInfo repInfo,
            long csetId)
        {
            return CmConnection.Get().GetItemHandler(repInfo.Server).
                 GetChangesetInfo(repInfo.Id, csetId);
        }

        /// <summary>
        /// Builds the new branch record from the name, repository id, parent branch id and
        /// changeset id. It returns the BranchInfo the branch handler hands back, not the local
        /// record.
        /// </summary>
        internal static BranchInfo CreateBranch(
            RepositoryInfo repInfo,
            string brName,
            long parentBranchId,
            long csetId)
        {
            BranchInfo newBranchInfo = new BranchInfo();
            newBranchInfo.Name = brName;
            newBranchInfo.RepId = repInfo.Id;
            newBranchInfo.ParentBranch = parentBranchId;
            newBranchInfo.Changeset = csetId;

            return CmConnection.Get().GetBranchHandler(repInfo.Server).
                     CreateBranch(newBranchInfo);
        }

        /// <summary>
        /// Looks up a branch by its name within the repository.
        /// </summary>
        internal static BranchInfo GetBranchInfo(
            RepositoryInfo repInfo,
            string brName)
        {
            return CmConnection.Get().GetBranchHandler(repInfo.Server).
                        GetBranchInfoByName(repInfo.Id, brName);
        }
    }
}
