/*
 * Writes labels in two parts: each name goes to a names file, and the label row stores the name's
 * offset there. Write stores the names first because WriteLabels needs their offsets, matched to
 * labels by index. Later updates find a row's offset by label id and overwrite one field in place,
 * while a rename appends a new name.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace DatalayerFs.Serializers
{
    public static class LabelWriter
    {
        public static void Write(
            List<MarkerInfo> labels,
            IMemoryMappedStorageFile labelsFile,
            LockedStorageFile namesFile)
        {
            WriteLabels(labels, WriteLabelNames(labels, namesFile), labelsFile);
        }

        /// <summary>
        /// Returns the name offsets in the order of the labels.
        /// </summary>
        public static List<long> WriteLabelNames(List<MarkerInfo> labels, LockedStorageFile namesFile)
        {
            List<string> names = new List<string>(labels.Count);
            foreach (MarkerInfo label in labels)
                names.Add(label.Name);

            return Names.NameWriter.Write(names, namesFile);
        }

        public static unsafe void WriteLabels(
            List<MarkerInfo> labels, List<long> nameOffsets, IMemoryMappedStorageFile labelsFile)
        {
            List<LabelRow> rows = new List<LabelRow>(labels.Count);

            for (int i = 0; i < labels.Count; i++)
            {
                MarkerInfo label = labels[i];

                LabelRow row = new LabelRow();
                // Ids, owner and ACL are narrowed to int to fit the 4-byte record fields.
                row.Id = (int)label.Id;
                ByteArrayCopier.Copy(label.GUID.ToByteArray(), row.Guid);
                row.OwnerId = (int)label.FIdOwner;
                row.AclId = (int)label.FIdAcl;
                row.Timestamp = label.UtcTimeStamp.Ticks;
                // nameOffsets[i] must belong to labels[i], so the list needs at least labels.Count
                // entries in the same order.
                row.NameOffset = nameOffsets[i];
                row.ChangesetId = (int)label.Changeset;

                rows.Add(row);
            }

            FixedRowFile<LabelRow>.Write(rows, labelsFile);
        }

        internal static void UpdateLabelChangesets(IList<LabeledCset> labeledCsets, IMemoryMappedStorageFile labelsFile)
        {
            foreach (LabeledCset labeledCset in labeledCsets)
            {
                // Each labeled changeset does its own lookup by id; a missing label is logged and
                // skipped without stopping the rest.
                long offset = FindLabelOffset((int)labeledCset.LabelId, labelsFile);
                if (offset == -1)
                {
                    mLog.WarnFormat("UpdateLabelChangesets: label {0} not found.", labeledCset.LabelId);
                    continue;
                }

                // Only the 4-byte ChangesetId at byte 44 of the row is overwritten.
                FixedRowFile<LabelRow>.UpdateField(
                    offset, LabelRow.ChangesetFieldOffset, (int)labeledCset.ChangesetId, labelsFile);
            }
        }

        /// <summary>
        /// The new name is appended to the names file and only the offset in the row changes.
        /// </summary>
        internal static void UpdateLabelName(
            int labelId, string newName, IMemoryMappedStorageFile labelsFile, LockedStorageFile namesFile)
        {
            // The row is looked up before the name is written, so a missing label appends nothing
            // to the names file.
            long offset = FindLabelOffset(labelId, labelsFile);
            if (offset == -1)
            {
                mLog.WarnFormat("UpdateLabelName: label {0} not found.", labelId);
                return;
            }

            long nameOffset = Names.NameWriter.Write(newName, namesFile);

            FixedRowFile<LabelRow>.UpdateField(
                offset, LabelRow.NameFieldOffset, nameOffset, labelsFile);
        }

        internal static void DeleteLabel(int labelId, IMemoryMappedStorageFile labelsFile)
        {
            ObjectRemover.Delete(FindLabelOffset(labelId, labelsFile), labelsFile);
        }

        /// <summary>
        /// Returns the row's byte offset in the labels file, or -1 when no row has that id, as the
        /// callers check.
        /// </summary>
        static long FindLabelOffset(int labelId, IMemoryMappedStorageFile labelsFile)
        {
            return FixedRowFile<LabelRow>.FindOffset(
                new FindConditions.FindByLabelId(labelId), labelsFile);
        }

        /// <summary>
        /// Shared logger for the not-found warnings.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
