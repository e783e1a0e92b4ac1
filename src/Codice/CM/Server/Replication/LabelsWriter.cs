/*
 * Writes replicated labels into the destination repository. First, every label's Changeset field
 * is rewritten in place from a source id to a destination changeset id, or to -1 when it cannot be
 * resolved. Then labels whose object already exists in the destination become LabeledCset updates,
 * and the rest become new MarkerInfo objects. Any new label whose name is taken is renamed before
 * saving, and the rename is reported in the replicated data messages. A label with no translated
 * object aborts the whole write with a CmException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal static class LabelsWriter
    {
        internal static void WriteLabels(
            RepId repId,
            IList labels,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            RepObjectReplicated repObjBuilder,
            ReplicatedDataInfo replicatedData,
            ReplicationProgress progress)
        {
            // An initial estimate; it is replaced below once the split between new and existing
            // labels is known.
            progress.SetTotal(labels.Count * 4);

            if (labels.Count == 0)
                return;

            ProcessLabeledDstChangesets(repId, labels, objTranslator, csetTranslator, progress);

            List<MarkerInfo> newLabels = new List<MarkerInfo>();
            List<LabeledCset> existingLabels = new List<LabeledCset>();

            // Changeset already holds the destination id, or -1, at this point because
            // ProcessLabeledDstChangesets ran first.
            foreach (MarkerInfo lb in labels)
            {
                progress.Increment();

                ReplicatedObjectInfoPusher labelObj = objTranslator.GetSrcObj(
                    lb.Id);
                if (PusherObjectOperator.IsNull(ref labelObj))
                    throw BuildMissingLabelError(lb);

                if (labelObj.bExists)
                {
                    mLog.DebugFormat(
                        "Marker {0} ({1}) already exists, reconciling",
                        lb.Name,
                        labelObj.GUID.ToString());

                    LabeledCset lbCset = new LabeledCset();
                    lbCset.LabelId = labelObj.ObjectId;
                    lbCset.ChangesetId = lb.Changeset;
                    existingLabels.Add(lbCset);
                    continue;
                }

                MarkerInfo newLb = new MarkerInfo();
                newLb.Name = lb.Name;
                newLb.Changeset = lb.Changeset;

                repObjBuilder.FillRepObject(
                    newLb, labelObj, lb.Id, string.Empty, lb.Comment, lb.UtcTimeStamp);

                newLabels.Add(newLb);
            }

            CheckLabelsNames(repId, newLabels, replicatedData);

            // The two label-count terms cover the passes already counted: one increment per label
            // in ProcessLabeledDstChangesets and one per label in the loop above. For example, 10
            // labels with 3 new and 7 existing give 20 + 3 + 3 + 7 = 33.
            progress.SetTotal(
                labels.Count * 2 + newLabels.Count + newLabels.Count + existingLabels.Count);

            DataStoreFactory.GetBlockStore().SaveLabels(
                repId,
                newLabels,
                repObjBuilder.ReplicationLogId,
                progress);

            DataStoreFactory.GetBlockStore().UpdateLabeledCsets(
                repId,
                existingLabels,
                progress);

            replicatedData.CreatedLabels += newLabels.Count;
        }

        /// <summary>
        /// Resolves each label's changeset in four steps, cheapest first. It tries the direct
        /// source-id translation, then the object translator, where a missing or non-existent
        /// object sets -1, then the GUID cache, and finally a single batched query for all
        /// remaining changesets. Each label adds exactly one progress increment, either in the
        /// first loop or in the second.
        /// </summary>
        static void ProcessLabeledDstChangesets(
            RepId repId,
            IList labels,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            ReplicationProgress progress)
        {
            List<long> neededDstCsetsObjIds = new List<long>();
            List<MarkerInfo> labelsWithSrcCsets = new List<MarkerInfo>();

            foreach (MarkerInfo lb in labels)
            {
                long csetId = csetTranslator.GetDestinationChangesetIdFromSourceObjectId(
                    lb.Changeset);

                if (csetId != -1)
                {
                    lb.Changeset = csetId;
                    progress.Increment();
                    continue;
                }

                ReplicatedObjectInfoPusher lbCsetObj =
                    objTranslator.GetSrcObj(lb.Changeset);

                if (PusherObjectOperator.IsNull(ref lbCsetObj) || !lbCsetObj.bExists)
                {
                    mLog.WarnFormat(
                        "The label {0} ({1}) is pointing to a not existing changeset {2}",
                        lb.Name,
                        lb.GUID,
                        lbCsetObj.GUID);
                    lb.Changeset = -1;
                    progress.Increment();
                    continue;
                }

                if (csetTranslator.IsDestinationChangesetIdCached(lbCsetObj.GUID))
                {
                    lb.Changeset = csetTranslator.GetDestinationChangesetIdFromGuid(
                        lbCsetObj.GUID);
                    progress.Increment();
                    continue;
                }

                // Unresolved labels are collected so that all their changesets can be loaded with
                // one query instead of one query per label.
                neededDstCsetsObjIds.Add(lbCsetObj.ObjectId);
                labelsWithSrcCsets.Add(lb);
            }

            if (labelsWithSrcCsets.Count == 0)
                return;

            LoadNeededDstChangesets(repId, neededDstCsetsObjIds, csetTranslator);

            foreach (MarkerInfo lb in labelsWithSrcCsets)
            {
                progress.Increment();

                // lb.Changeset still holds the source id here, because labels in this list were
                // not rewritten in the first loop.
                ReplicatedObjectInfoPusher lbCsetObj =
                    objTranslator.GetSrcObj(lb.Changeset);

                // The batched load did not return this changeset, so the label is marked with -1
                // in the same way as a non-existent one.
                if (!csetTranslator.IsDestinationChangesetIdCached(lbCsetObj.GUID))
                {
                    mLog.WarnFormat(
                        "The label {0} ({1}) is pointing to a not existing changeset {2}",
                        lb.Name,
                        lb.GUID,
                        lbCsetObj.GUID);
                    lb.Changeset = -1;
                    continue;
                }

                lb.Changeset = csetTranslator.GetDestinationChangesetIdFromGuid(
                    lbCsetObj.GUID);
            }
        }

        static void LoadNeededDstChangesets(
            RepId repId,
            List<long> neededDstCsetsObjIds,
            ChangesetTranslator csetTranslator)
        {
            // Each returned changeset is cached under its GUID, which lets the caller's second
            // loop resolve labels through IsDestinationChangesetIdCached.
            IList<ChangesetInfo> csets = DataQueryFactory.Get().GetChangesets(
                repId, neededDstCsetsObjIds);
            foreach (ChangesetInfo cset in csets)
            {
                csetTranslator.CacheDstCsetId(cset.GUID, cset.ChangesetId);
            }
        }

        /// <summary>
        /// One query finds which of the new names already exist in the repository. Only the labels
        /// that clash are renamed, and nothing is done when there are no clashes.
        /// </summary>
        static void CheckLabelsNames(RepId repId, List<MarkerInfo> newLabels, ReplicatedDataInfo replicatedData)
        {
            List<string> labelsNames = GetLabelsNames(newLabels);

            List<string> existingNames = DataQueryFactory.Get().GetExistingLabelsNames(repId, labelsNames);

            if (existingNames.Count == 0)
                return;

            foreach (MarkerInfo newLabel in newLabels)
            {
                if (!existingNames.Contains(newLabel.Name))
                    continue;

                newLabel.Name = GetNewName(repId, newLabel.Name, replicatedData);
            }
        }

        static List<string> GetLabelsNames(IList<MarkerInfo> newLabels)
        {
            List<string> result = new List<string>(newLabels.Count);
            foreach (MarkerInfo newLabel in newLabels)
            {
                result.Add(newLabel.Name);
            }

            return result;
        }

        /// <summary>
        /// Appends "-n" with n counting up from 0 until no stored marker has that name; a taken
        /// "rel" becomes "rel-0", then "rel-1", and so on. The rename is logged and added to
        /// replicatedData.Messages, and that list is created if it is null.
        /// </summary>
        static string GetNewName(
            RepId repId,
            string name,
            ReplicatedDataInfo replicatedData)
        {
            string newName = name;

            int i = 0;
            do
            {
                newName = String.Format("{0}-{1}", name, i++);
            }
            while (DataQueryFactory.Get().FindMarkerByName(repId, newName) != null);

            mLog.InfoFormat(
                "A label named {0} already exist, the label will be renamed to {1}",
                name,
                newName);

            if (replicatedData.Messages == null)
                replicatedData.Messages = new ArrayList();

            replicatedData.Messages.Add(
                new PlasticMessage("REPLICATION_MSG_LABEL_RENAMED", name, newName));

            return newName;
        }

        /// <summary>
        /// Logs the error and returns the exception without throwing it, so the caller throws it.
        /// </summary>
        static CmException BuildMissingLabelError(MarkerInfo lb)
        {
            mLog.ErrorFormat(
                "Label {0} (id:{1}) doesn't exist!!!", lb.Name, lb.Id);
            return new CmException(
                "REPLICATION_LABEL_CANTBELINKED", lb.Name, lb.Id);
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
