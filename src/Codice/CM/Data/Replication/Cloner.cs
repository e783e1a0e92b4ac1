/*
 * Declares the contracts replication uses to read repository data. IClonerQuery loads every object
 * of a kind for a whole repository, while IReplicatorQuery loads objects scoped to a branch or to
 * explicit id lists. ISeidIdResolver and IReplicatorQuery.GetSeidsFromIds convert between SEID
 * values and long ids, in opposite directions. IBackendTreesFetcher fetches changeset trees with
 * an ITreeRevisionsReplicator and a PackageWriter. The replicator's GetReplicatedRevisions returns
 * the same dictionary type that GetMoveRealizations accepts as replicatedObjects, so that map can
 * be handed to the move query.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Data.Replication
{
    /// <summary>
    /// Every IClonerQuery and IReplicatorQuery method takes one of these, except GetSeidIdResolver
    /// and GetSeidsFromIds.
    /// </summary>
    public interface ICancelableProcess
    {
        bool IsCanceled();
    }

    public interface IObjectToCheckChecker
    {
        void AddObjectToCheck(long objId);
    }

    public interface ISeidIdResolver
    {
        /// <summary>
        /// Turns SEIDs of one repository into long ids; IReplicatorQuery.GetSeidsFromIds has the
        /// reverse signature, from ids back to SEIDs.
        /// </summary>
        List<long> ResolveSeidIds(
            RepId repId,
            List<SEID> seids);
    }

    /// <summary>
    /// Repository-wide loaders: each GetAll method takes only the repository and the cancellation
    /// flag, with no branch filter and no progress reporter.
    /// </summary>
    public interface IClonerQuery
    {
        ISeidIdResolver GetSeidIdResolver();

        List<BranchInfo> GetAllBranches(RepId repId, ICancelableProcess cancelableProcess);
        List<ItemInfo> GetAllItems(RepId repId, ICancelableProcess cancelableProcess);
        List<ChangesetInfo> GetAllChangesets(RepId repId, ICancelableProcess cancelableProcess);
        List<ReviewInfo> GetAllReviews(RepId repId, ICancelableProcess cancelableProcess);
        List<ReviewCommentInfo> GetAllReviewComments(RepId repId, ICancelableProcess cancelableProcess);
        List<AttributeInfo> GetAllAttributes(RepId repId, ICancelableProcess cancelableProcess);
        List<ReplicatedAttributeRealization> GetAllAttributeRealizations(RepId repId, ICancelableProcess cancelableProcess);
        List<MarkerInfo> GetAllLabels(RepId repId, ICancelableProcess cancelableProcess);
        List<LinkInfo> GetAllLinks(RepId repId, ICancelableProcess cancelableProcess);
        List<ReplicatedLinkRealization> GetAllLinkRealizations(RepId repId, ICancelableProcess cancelableProcess);
        List<ReplicatedRevisionMerge> GetAllRevisionMerges(RepId repId, ICancelableProcess cancelableProcess);
        List<ReplicatedMoveRealization> GetAllMoveRealizations(RepId repId, ICancelableProcess cancelableProcess);
    }

    /// <summary>
    /// GetBranchesFromIds, GetUnconnectedObjects and GetSeidsFromIds are the only methods here
    /// without a ReplicatorProgress parameter.
    /// </summary>
    public interface IReplicatorQuery
    {
        List<ItemInfo> GetBranchItems(
            RepId repId,
            long branchId,
            ICollection<long> itemIdsToLoad,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<BranchInfo> GetBranchesFromIds(
            RepId repId,
            ICollection<long> branchIds,
            ICancelableProcess cancelableProcess);

        List<MarkerInfo> GetBranchLabels(
            RepId repId,
            long brId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<ReviewInfo> GetBranchReviews(
            RepId repId,
            long branchId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<ReviewCommentInfo> GetReviewComments(
            RepId repId,
            List<long> reviewsIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<ReplicatedAttributeRealization> GetAttributeRealizationsFromBranchObjects(
            RepId repId,
            long branchId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<AttributeInfo> GetAttributes(
            RepId repId,
            List<long> attributeIdsToLoad,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<ChangesetInfo> GetChangesets(
            RepId repId,
            long branchId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<ChangesetInfo> GetPartialChangesets(
            RepId repId,
            List<long> pendingToReadCsetIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<ReplicatedMoveRealization> GetMoveRealizations(
            RepId repId,
            System.DateTime startingDate,
            System.DateTime endDate,
            Dictionary<long, ReplicatedObjectInfoPusher> replicatedObjects,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<ReplicatedObjectInfoPusher> GetUnconnectedObjects(
            RepId repId,
            List<long> unconnectedIds,
            ICancelableProcess cancelableProcess);

        /// <summary>
        /// GetLinkRealizations and GetRelatedIntervals both take an ICollection&lt;long&gt;
        /// addedLinkReals, so one collection can be passed to both calls.
        /// </summary>
        List<ReplicatedLinkRealization> GetLinkRealizations(
            RepId repId,
            long branchId,
            ICollection<long> addedLinkReals,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<ReplicatedLinkRealization> GetRelatedIntervals(
            RepId repId,
            List<long> intervalIds,
            List<long> intervalRealSrcIds,
            ICollection<long> addedLinkReals,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<LinkInfo> GetLinksById(
            RepId repId,
            List<long> linkIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<ReplicatedRevisionMerge> GetRevisionMerges(
            RepId repId,
            List<long> relevantLinkRealIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress);

        List<SEID> GetSeidsFromIds(RepId repId, List<long> seidIds);
    }

    /// <summary>
    /// The getter reads a changeset id from an object of type T, while the setter stores a
    /// changeset object id into it, so the two deal with different ids.
    /// </summary>
    public interface IChangesetIdProxy<T>
    {
        long GetChangesetId(T obj);
        void SetChangesetObjectId(T obj, long csetObjId);
    }

    /// <summary>
    /// Takes revisions one at a time, either as a full RevisionInfo or as a bare revision id.
    /// GetReplicatedRevisions exposes a dictionary keyed by long.
    /// </summary>
    public interface ITreeRevisionsReplicator
    {
        void NotifyNewReadTree();
        void ProcessRevision(RevisionInfo revInfo);
        void ProcessRevisionReference(long revId);

        Dictionary<long, ReplicatedObjectInfoPusher> GetReplicatedRevisions();
    }

    public interface IBackendTreesFetcher
    {
        /// <summary>
        /// Receives the changesets as a list together with a separate baseChangeset number, and
        /// returns nothing.
        /// </summary>
        void FetchChangesetTrees(
            RepId repId,
            List<ChangesetInfo> csets,
            ITreeRevisionsReplicator replicator,
            PackageWriter packageWriter,
            long baseChangeset);
    }
}
