/*
 * Converts a compression code and a last-part flag to and from the strings stored as blob
 * metadata, and estimates how many bytes that metadata takes. The static constructor computes a
 * fixed overhead once from the two metadata name lengths, and GetBlobMetadataSize adds a per-key
 * amount to it.
 */
using System.Globalization;

namespace DatalayerFs.Cloud
{
    static class BlobMetadata
    {
        internal const string IS_LAST_METADATA_NAME = "islast";
        internal const string COMPRESSION_METADATA_NAME = "compression";

        static BlobMetadata()
        {
            BLOB_METADATA_OVERHEAD_WITHOUT_BLOBNAME =
                127
                + IS_LAST_METADATA_NAME.Length
                + 1
                + 3
                + COMPRESSION_METADATA_NAME.Length
                + 1;
        }

        internal static string GetMetadataValueFromCompression(short compression)
        {
            return compression.ToString(CultureInfo.InvariantCulture);
        }

        internal static string GetMetadataValueFromIsLast(bool bIsLast)
        {
            return bIsLast ? "T" : "F";
        }

        internal static short GetCompressioFromMetadataValue(string compression)
        {
            return short.Parse(compression, CultureInfo.InvariantCulture);
        }

        internal static bool GetIsLastFromMetadataValue(string islast)
        {
            // Only the exact string "T" reads as true; null, "t" or any other text reads as false.
            return islast == "T";
        }

        internal static uint GetBlobMetadataSize(ushort blobKeyLength)
        {
            // The overhead is 127 + 6 + 1 + 3 + 11 + 1 = 149, so a key length of 10 gives 149 + 2
            // * 10 = 169.
            return (uint) BLOB_METADATA_OVERHEAD_WITHOUT_BLOBNAME
                + (2u * blobKeyLength);
        }

        static readonly int BLOB_METADATA_OVERHEAD_WITHOUT_BLOBNAME;
    };
}
