/*
 * Wraps the server handler calls used by the query classes. Each finder fetches a handler from
 * ServiceGarage by service name and runs the call inside AuthenticatedCall.Run with the caller's
 * SEID. Several finders return the handler's info object unchanged. GetBranchNames and GetItemIds
 * turn their replies into dictionaries keyed by id. FindModelObjects combines FindObjects with a
 * single owner-name resolution to build API models.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Codice.Utils;

using Codice.CM.Interfaces;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class ObjectFinder
    {
        /// <summary>
        /// Runs the query once and resolves every owner SEID in one batch. The returned sequence
        /// applies transformModel lazily, so each model is built when the caller enumerates it.
        /// owners[...] needs that batch to contain every owner found in the results.
        /// </summary>
        internal static IEnumerable<T> FindModelObjects<I, T>(RepId repId,
            Query query,
            SeidNameResolver seidNameResolver,
            Func<RepId, I, string, T> transformModel,
            SEID seid) where I : ObjectInfo
        {
            IEnumerable<I> objectInfos = FindObjects<I>(repId, query, seid);

            Dictionary<SEID, string> owners = seidNameResolver.ResolveSeidNames(
                objectInfos.Select(delegate (I objectInfo) { return objectInfo.Owner; }));

            return objectInfos.Select(
                delegate (I objectInfo)
                {
                    return transformModel(repId, objectInfo, owners[objectInfo.Owner]);
                });
        }

        internal static IEnumerable<T> FindObjects<T>(RepId repId, Query query, SEID seid)
        {
            // BuildQuery gives null for unsupported object types. In that case an empty sequence
            // is returned without contacting the server.
            if (query == null)
                return new T[0];

            object queryResult = AuthenticatedCall.Run(
                seid,
                delegate()
                {
                    return GetItemHandler().ExecuteSimpleQuery(repId, query);
                });

            IList queryObjects;
            // Revision, changeset and marker queries come back wrapped in array objects whose Data
            // holds the list. Any other type is expected to be an IList already.
            switch (query.ObjectType)
            {
                case EnumQueryObjectType.Revision:
                    queryObjects = ((RevisionInfoArray)queryResult).Data;
                    break;
                case EnumQueryObjectType.Changeset:
                    queryObjects = ((ChangesetExtendedInfoArray)queryResult).Data;
                    break;
                case EnumQueryObjectType.Marker:
                    queryObjects = ((MarkerExtendedInfoArray)queryResult).Data;
                    break;
                default:
                    queryObjects = (IList)queryResult;
                    break;
            }

            // Cast is deferred, so an element that is not a T throws when the sequence is
            // enumerated, not here.
            return queryObjects.Cast<T>();
        }

        internal static BranchInfo FindBranch(RepId repId, string branchName, SEID seid)
        {
            return AuthenticatedCall.Run(
                seid,
                delegate()
                {
                    return GetBranchHandler().GetBranchInfoByName(repId, branchName);
                });
        }

        internal static BranchInfo FindMainBranch(RepId repId, SEID seid)
        {
            return AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetBranchHandler().GetMainBranch(repId);
                });
        }

        internal static BranchInfo FindBranch(RepId repId, long branchId, SEID seid)
        {
            return AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetBranchHandler().GetBranchInfo(repId, branchId);
                });
        }

        internal static Dictionary<long, string> GetBranchNames(
            RepId repId, IEnumerable<long> branchIds, SEID seid)
        {
            Dictionary<long, string> result = new Dictionary<long, string>();

            // An empty id list returns an empty dictionary without a server call.
            if (branchIds.Count() == 0)
                return result;

            IEnumerable<BranchInfo> branchInfos = AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    // The ids are copied into a List inside the delegate because the handler takes
                    // a List.
                    List<long> queryBranchIds = branchIds.ToList();
                    return GetBranchHandler().GetBranchInfos(
                        repId,
                        queryBranchIds);
                });

            // Only branches present in the reply get an entry, and Add throws if the reply repeats
            // an id.
            foreach (BranchInfo branchInfo in branchInfos)
                result.Add(branchInfo.Id, branchInfo.BranchName);

            return result;
        }

        /// <summary>
        /// Maps each requested revision id to its item id, with -1 for revisions the server did not
        /// return. For example, requesting 5 and 7 when only revision 5 comes back, with item 12,
        /// gives {5: 12, 7: -1}.
        /// </summary>
        internal static Dictionary<long, long> GetItemIds(
            RepId repId, IEnumerable<long> revIds, SEID seid)
        {
            Dictionary<long, long> result = new Dictionary<long, long>();

            if (revIds.Count() == 0)
                return result;

            RevisionInfoArray revisionsInfo = AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    List<long> queryRevIds = revIds.ToList();
                    return GetItemHandler().GetRevisionsInfo(repId, queryRevIds);
                });

            // A missing reply returns an empty dictionary, not a set of -1 entries.
            if (revisionsInfo == null || revisionsInfo.Data == null)
                return result;

            // Null slots in the reply are dropped, and repeated entries are removed as
            // RevisionInfo's equality defines them, before they are added.
            IEnumerable<RevisionInfo> realRevInfos = revisionsInfo.Data
                .Cast<RevisionInfo>()
                .Where(revInfo => revInfo != null)
                .Distinct();

            foreach (RevisionInfo revInfo in realRevInfos)
                result.Add(revInfo.Id, revInfo.ItemId);

            // Except yields each missing id once, so a requested id that appears twice still gets
            // a single -1 entry.
            foreach (long revId in revIds.Except(result.Keys))
                result.Add(revId, -1L);

            return result;
        }

        /// <summary>
        /// Resolves an item's path in the given changeset from a spec built from the item id and
        /// the changeset number. Returns null when the resolution yields nothing.
        /// </summary>
        internal static string FindItemPathInCsetTree(
            RepId repId,
            long itemId,
            ChangesetInfo cset,
            SEID seid)
        {
            RevSpec itemRevSpec = new RevSpec
            {
                itemId = itemId,
                changesetNumber = cset.ChangesetId
            };

            RevisionTree result = AuthenticatedCall.Run(
                seid,
                delegate()
                {
                    return SecuredRevisionSpecResolver.Resolve(
                        repId, itemRevSpec, cset);
                },
                true);

            if (result == null)
                return null;

            return result.Path;
        }

        internal static ChangesetInfo FindChangeset(RepId repId, long csetId, SEID seid)
        {
            return AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetItemHandler().GetChangesetInfo(repId, csetId);
                });
        }

        internal static ChangesetInfo FindChangeset(RepId repId, Guid csetGuid, SEID seid)
        {
            return AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetItemHandler().GetChangesetInfo(repId, csetGuid);
                });
        }

        /// <summary>
        /// Asks for a single revision through the batch call and returns the first entry. Returns
        /// null when the list is empty or when that entry is not a RevisionInfo.
        /// </summary>
        internal static RevisionInfo FindRevision(RepId repId, long revId, SEID seid)
        {
            IList revInfos = AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    List<long> revIds = new List<long> { revId };
                    return GetItemHandler().GetRevisionsInfo(repId, revIds);
                }).Data;

            if (revInfos == null || revInfos.Count == 0)
                return null;

            return revInfos[0] as RevisionInfo;
        }

        /// <summary>
        /// Labels are looked up by name through the marker handler.
        /// </summary>
        internal static MarkerInfo FindLabel(RepId repId, string labelName, SEID seid)
        {
            return AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetMarkerHandler().GetMarkerInfoByName(repId, labelName);
                });
        }

        internal static ChangesetInfo FindBranchParentChangeset(RepId repId, long branchId, SEID seid)
        {
            return AuthenticatedCall.Run(
                seid,
                delegate()
                {
                    return GetItemHandler().GetParentChangesetForBranch(repId, branchId);
                });
        }

        /// <summary>
        /// Each handler accessor fetches its service from ServiceGarage by name on every call.
        /// </summary>
        static IMarkerHandler GetMarkerHandler()
        {
            return (IMarkerHandler)ServiceGarage
                .Get().FindExternalService("MarkerHandler");
        }

        static IItemHandler GetItemHandler()
        {
            return (IItemHandler)ServiceGarage
                .Get().FindExternalService("ItemHandler");
        }

        static IBranchHandler GetBranchHandler()
        {
            return (IBranchHandler)ServiceGarage
                .Get().FindExternalService("BranchHandler");
        }
    }
}
