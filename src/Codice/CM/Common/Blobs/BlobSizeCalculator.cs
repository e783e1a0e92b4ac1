namespace Codice.CM.Common.Blobs
{
    public static class BlobSizeCalculator
    {
        /// <summary>
        /// Estimated bytes of service-side metadata for a blob; the name is UTF-16, so "42:3" adds
        /// 8 bytes.
        /// </summary>
        public static uint GetBlobMetadataSize(string blobName)
        {
            return
                (uint)BLOB_METADATA_OVERHEAD_WITHOUT_BLOBNAME +
                (uint)2 * (uint)blobName.Length; // blobname stored as UTF16 => 2 bytes per char
        }

        const int FLAG_CHARS = 3;

        /// <summary>
        /// The fixed part is 127 plus islast (6+1+3) plus compression (11+1), totalling 149 bytes.
        /// </summary>
        static readonly int
            BLOB_METADATA_OVERHEAD_WITHOUT_BLOBNAME = 127 + // general blob overhead without blobname
                "islast".Length + 1 + FLAG_CHARS + // first metadata: "islast" represented as T/F
                "compression".Length + 1; // second metadata: number of chars, each char is a byte
    }
}
