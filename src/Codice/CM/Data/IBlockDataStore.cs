/*
 * Bulk saving of replicated repository objects into one repository: revisions, items, child items,
 * references, merges, changesets, branches and labels, each passed as a list. Most methods take an
 * IOperationProgress to report on the batch, and several also take a replication log id. Reference
 * fixes are separate calls that take their own lists of ids or objects.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IBlockDataStore
    {
        /// <summary>
        /// Takes the new revisions together with a separate list of referenced revisions as
        /// RepObjectInfo; SaveChangesets follows the same pattern.
        /// </summary>
        void SaveRevisions(
            RepId repId,
            List<RevisionInfo> revInfos,
            List<RepObjectInfo> referenceRevisions,
            long replicationLogId,
            IOperationProgress progress);

        /// <summary>
        /// Items arrive as a non-generic IList, so element types are not checked at compile time.
        /// </summary>
        void SaveItems(
            RepId repId,
            IList items,
            long replicationLogId,
            IOperationProgress progress);

        void SaveChildItems(
            RepId repId,
            List<ChildItem> childitems,
            IOperationProgress progress);

        /// <summary>
        /// The ObjectType argument says which kind of object the reference list holds.
        /// </summary>
        void FixReferences(
            RepId repId,
            List<RepObjectInfo> references,
            ObjectType type,
            long replicationLogId,
            IOperationProgress progress);

        void SaveReferences(
            RepId repId,
            List<DataObjectBase> references,
            IOperationProgress progress);

        void FixParentRevReferences(
            RepId repId,
            List<long> references,
            IOperationProgress progress);

        /// <summary>
        /// This is the only save method here that takes neither a progress reporter nor a
        /// replication log id; it accepts the list that IDataQuery.GetRevisionMergeDatas returns.
        /// </summary>
        void SaveRevisionMerges(
            RepId repId,
            IList<RevisionMergeData> revisionmerges);

        void SaveChangesets(
            RepId repId,
            List<ChangesetInfo> changesets,
            List<RepObjectInfo> referenceChangesets,
            long replicationLogId,
            IOperationProgress progress);

        void FixParentCsetReferences(
            RepId repId,
            List<ChangesetInfo> csetReferences,
            IOperationProgress progress);

        void SaveBranches(
            RepId repId,
            List<BranchInfo> branches,
            long replicationLogId,
            IOperationProgress progress);

        void SaveLabels(
            RepId repId,
            List<MarkerInfo> labels,
            long replicationLogId,
            IOperationProgress progress);

        void UpdateLabeledCsets(
            RepId repId,
            IList<LabeledCset> labeledCsets,
            IOperationProgress progress);
    }
}
