/*
 * Sends web socket notifications after replication has applied code reviews or attribute values to
 * branches. Each entry point returns early when there is nothing to report, when no trigger
 * service exists, or when the service does not want that kind of event. It then loads the branch
 * details, and for attributes the attribute details, from the repository, and sends one
 * notification per applied item it could match. Owner names go through a cache that lives for a
 * single call, so each distinct owner is looked up once.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using SecurityManager;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Server.WebSockets;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal static class WebSocketNotify
    {
        internal static void BranchesReviewsChanged(
            RepId repId,
            List<ReviewInfo> appliedReviewInfos)
        {
            // This is checked before fetching the service, so an empty batch costs no service
            // lookup.
            if (appliedReviewInfos.Count == 0)
            {
                return;
            }

            IWebSocketTriggerService webSocketTriggerService =
                ServiceGarage.Get().GetWebSocketTriggerService();

            if (webSocketTriggerService == null
                 || !webSocketTriggerService.NeedNotifyCodeReviewChanged())
            {
                return;
            }

            // Only reviews whose target is a branch are kept, and their target ids drive a single
            // batched branch query.
            List<long> branchReviewInfos = appliedReviewInfos
                .Where(x => x.TargetType == ObjectType.Branch)
                .Select(y => y.TargetId)
                .ToList();

            if (branchReviewInfos.Count == 0)
            {
                return;
            }

            RepositoryInfo repository = RepositoryQueryFactory.Get().GetRepositoryInfo(repId);

            Dictionary<SEID, string> resolvedSeids = new Dictionary<SEID, string>();

            List<BranchInfo> sourceBranchInfos = DataQueryFactory.Get().GetBranchInfos(repId,
                new List<long>(branchReviewInfos));

            if (sourceBranchInfos.Count == 0)
            {
                return;
            }

            // Indexing by branch Id lets each review find its branch by TargetId; a later
            // duplicate id replaces an earlier one.
            Dictionary<long, BranchInfo> sourceBranchInfosMapping =
                new Dictionary<long, BranchInfo>(sourceBranchInfos.Count);

            foreach (BranchInfo branchInfo in sourceBranchInfos)
            {
                sourceBranchInfosMapping[branchInfo.Id] = branchInfo;
            }

            BranchInfo srcBranchInfo;

            // Reviews whose target branch was not returned are skipped silently.
            foreach (ReviewInfo reviewInfo in appliedReviewInfos)
            {
                if (!sourceBranchInfosMapping.TryGetValue(
                    reviewInfo.TargetId, out srcBranchInfo))
                {
                    continue;
                }

                // Each review sends one notification, so several reviews on the same branch
                // produce several notifications that share the cached owner name.
                webSocketTriggerService.NotifyCodeReviewStatusChanged(
                    repository.Name,
                    srcBranchInfo.BranchId,
                    srcBranchInfo.Name,
                    GetSeidName(srcBranchInfo.Owner, resolvedSeids),
                    srcBranchInfo.Comment,
                    reviewInfo.Id,
                    reviewInfo.Title,
                    reviewInfo.StatusId);
            }
        }

        internal static void BranchesAttributesChanged(
            RepId repId,
            List<ReplicatedAttributeRealization> appliedAttReal,
            ObjectTranslator objectTranslator)
        {
            if (appliedAttReal.Count == 0)
            {
                return;
            }

            IWebSocketTriggerService webSocketTriggerService =
                ServiceGarage.Get().GetWebSocketTriggerService();

            if (webSocketTriggerService == null
                || !webSocketTriggerService.NeedNotifyBranchAttributeChanged())
            {
                return;
            }

            // The returned map is keyed by each realization's SourceObject, so every realization
            // can look up its branch directly.
            Dictionary<long, BranchInfo> sourceBranchInfosMapping =
                GetBranchesBySrcId(repId, appliedAttReal, objectTranslator);

            if (sourceBranchInfosMapping.Count == 0)
            {
                return;
            }

            Dictionary<long, AttributeInfo> attributeInfoMapping =
                GetAttributesBySrcId(repId, appliedAttReal, objectTranslator);

            // Stops when no attribute could be resolved, even if branches were found.
            if (attributeInfoMapping.Count == 0)
            {
                return;
            }

            RepositoryInfo repository = RepositoryQueryFactory.Get().GetRepositoryInfo(repId);

            Dictionary<SEID, string> resolvedSeids = new Dictionary<SEID, string>();

            // A realization is notified only if both its branch and its attribute were resolved.
            // For example, a known branch with an attribute id that was not found is skipped.
            foreach (ReplicatedAttributeRealization att in appliedAttReal)
            {
                BranchInfo srcBranchInfo;

                if (!sourceBranchInfosMapping.TryGetValue(att.SourceObject, out srcBranchInfo))
                {
                    continue;
                }

                AttributeInfo attributeInfo;
                if (!attributeInfoMapping.TryGetValue(att.AttributeId, out attributeInfo))
                {
                    continue;
                }

                webSocketTriggerService.NotifyBranchAttributeChanged(
                    repository.Name,
                    srcBranchInfo.BranchId,
                    srcBranchInfo.Name,
                    attributeInfo.Name,
                    att.Value,
                    GetSeidName(srcBranchInfo.Owner, resolvedSeids),
                    srcBranchInfo.Comment);
            }
        }

        static Dictionary<long, BranchInfo> GetBranchesBySrcId(RepId repId,
            List<ReplicatedAttributeRealization> appliedAttReal,
            ObjectTranslator objectTranslator)
        {
            // Maps the ObjectId of the pusher record found for each realization back to that
            // realization's SourceObject. Realizations whose lookup returns the -2 marker are left
            // out.
            Dictionary<long, long> dstBranchesId2SrcId = new Dictionary<long, long>(
                appliedAttReal.Count);
            foreach (ReplicatedAttributeRealization att in appliedAttReal)
            {
                ReplicatedObjectInfoPusher replObject = objectTranslator.GetSrcObj(
                    att.SourceObject);
                if (!PusherObjectOperator.IsNull(ref replObject))
                {
                    dstBranchesId2SrcId[replObject.ObjectId] = att.SourceObject;
                }
            }

            // All branches are fetched in one query using the collected ObjectIds.
            List<BranchInfo> sourceBranchInfos = DataQueryFactory.Get().GetBranchInfos(repId,
                    new List<long>(dstBranchesId2SrcId.Keys));

            Dictionary<long, BranchInfo> sourceBranchInfosMapping =
                new Dictionary<long, BranchInfo>(sourceBranchInfos.Count);

            foreach (BranchInfo branchInfo in sourceBranchInfos)
            {
                long dstBranchId;
                // Matched by Id, the object id the map was keyed on.
                if (!dstBranchesId2SrcId.TryGetValue(branchInfo.Id, out dstBranchId))
                {
                    continue;
                }

                // The branch is stored again under the SourceObject value. For example, ObjectId
                // 42 collected from SourceObject 7 stores the branch under key 7.
                sourceBranchInfosMapping[dstBranchId] = branchInfo;
            }

            return sourceBranchInfosMapping;
        }

        static Dictionary<long, AttributeInfo> GetAttributesBySrcId(RepId repId,
            List<ReplicatedAttributeRealization> appliedAttReal,
            ObjectTranslator objectTranslator)
        {
            Dictionary<long, AttributeInfo> attributeInfoMapping =
                new Dictionary<long, AttributeInfo>();

            HashSet<long> attributesNotFoundById = new HashSet<long>();

            IDataQuery dataQuery = DataQueryFactory.Get();

            foreach (ReplicatedAttributeRealization att in appliedAttReal)
            {
                // Each attribute id is resolved at most once, whether or not it was found, and
                // repeated realizations of the same attribute reuse that outcome.
                if (attributeInfoMapping.ContainsKey(att.AttributeId)
                    || attributesNotFoundById.Contains(att.AttributeId))
                {
                    continue;
                }

                ReplicatedObjectInfoPusher srcAttribute = objectTranslator.GetSrcObj(
                    att.AttributeId);

                // An attribute without a pusher record is not added to the not-found set, so a
                // later realization with the same id repeats the lookup.
                if (PusherObjectOperator.IsNull(ref srcAttribute))
                {
                    continue;
                }

                // The lookup uses the pusher's ObjectId, but the result is stored under the
                // realization's AttributeId.
                AttributeInfo attributeInfo = dataQuery.GetAttributeInfo(
                    repId, srcAttribute.ObjectId);

                if (attributeInfo == null)
                {
                    attributesNotFoundById.Add(att.AttributeId);
                    continue;
                }

                attributeInfoMapping[att.AttributeId] = attributeInfo;
            }

            return attributeInfoMapping;
        }

        static string GetSeidName(SEID owner, Dictionary<SEID, string> resolvedSeidsCache)
        {
            // A null owner yields an empty name and is not cached.
            if (owner == null)
            {
                return string.Empty;
            }

            string resolvedSeid;
            if (resolvedSeidsCache.TryGetValue(owner, out resolvedSeid))
            {
                return resolvedSeid;
            }

            try
            {
                // On failure the error is logged and the raw SEID data is used as the name. That
                // fallback is cached too, so the error is logged once per owner per call.
                resolvedSeid = SecurityFactory.GetNameFromSeid().GetNameFromSeid(owner);
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("Seid {0} cannot be resolved. Error: {1}", owner.Data, ex.Message);
                resolvedSeid = owner.Data;
            }

            // Add cannot collide here, because the cache was checked just above.
            resolvedSeidsCache.Add(owner, resolvedSeid);

            return resolvedSeid;
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
