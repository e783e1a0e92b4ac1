/*
 * Plain record of one revision merge link: source and destination revisions, merge type,
 * destination changeset and link realization id.
 */
namespace Codice.CM.Data
{
    public sealed class RevisionMergeData
    {
        public long SourceRevisionId;
        public long DestinationRevisionId;
        public short Type;
        public long DestinationChangesetId;
        public long LinkRealizationId;
    }
}
