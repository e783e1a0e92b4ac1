/*
 * Appends one link realization row to the file through FixedRowFile.
 */
namespace DatalayerFs.Serializers
{
    public static class LinkRealizationWriter
    {
        public static void Write(ref LinkRealizationRow row, IMemoryMappedStorageFile file)
        {
            FixedRowFile<LinkRealizationRow>.Write(ref row, file);
        }
    }
}
