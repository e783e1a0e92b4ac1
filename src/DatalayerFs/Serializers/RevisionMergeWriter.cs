/*
 * Converts merge records into fixed-size revision-merge rows and appends them to a memory-mapped
 * file, in the order given, with a single FixedRowFile.Write call.
 */
using System.Collections.Generic;

using Codice.CM.Data;

namespace DatalayerFs.Serializers
{
    public static class RevisionMergeWriter
    {
        /// <summary>
        /// Ids are narrowed to int to fit the 4-byte record fields.
        /// </summary>
        public static void Write(IList<RevisionMergeData> revisionMerges, IMemoryMappedStorageFile file)
        {
            List<RevisionMergeRow> rows = new List<RevisionMergeRow>(revisionMerges.Count);

            foreach (RevisionMergeData merge in revisionMerges)
            {
                RevisionMergeRow row = new RevisionMergeRow();
                // In an unchecked context, which is the C# default, an id above int.MaxValue keeps
                // only its low 32 bits.
                row.SourceRevisionId = (int)merge.SourceRevisionId;
                row.DestinationRevisionId = (int)merge.DestinationRevisionId;
                row.Type = merge.Type;
                row.DestinationChangesetId = (int)merge.DestinationChangesetId;
                row.LinkRealizationId = (int)merge.LinkRealizationId;
                rows.Add(row);
            }

            FixedRowFile<RevisionMergeRow>.Write(rows, file);
        }
    }
}
