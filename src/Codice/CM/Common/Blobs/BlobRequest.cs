/*
 * Identifies one blob by revision and segment; both fields are set once in the constructor.
 */
namespace Codice.CM.Common.Blobs
{
    public class BlobRequest
    {
        public readonly long RevId;
        public readonly ulong Segment;

        public BlobRequest(long revId, ulong segment)
        {
            RevId = revId;
            Segment = segment;
        }
    }
}
