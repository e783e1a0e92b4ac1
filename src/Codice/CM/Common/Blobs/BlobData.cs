namespace Codice.CM.Common.Blobs
{
    public class BlobData
    {
        public long RevId;
        public short Compression;
        public ulong Segment;
        public bool IsLast;
        public byte[] Data;

        // DataLength is used when DataLength is 0 or greater instead of Data.Length
        // This is to avoid having another array of equal size, when reading a stream into a buffer
        public int DataLength = -1;
    }
}
