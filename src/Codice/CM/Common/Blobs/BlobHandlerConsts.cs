/*
 * Metadata key names for a blob's last-part marker and its compression.
 */
namespace Codice.CM.Common.Blobs
{
    internal static class BlobHandlerConsts
    {
        internal const string IS_LAST_METADATA_NAME = "islast";
        internal const string COMPRESSION_METADATA_NAME = "compression";
    }
}
