/*
 * Writes one repository writing activity row to a memory-mapped file through FixedRowFile.
 */
namespace DatalayerFs.Serializers
{
    public static class RepositoryWritingActivityWriter
    {
        public static void Write(ref RepositoryWritingActivityRow row, IMemoryMappedStorageFile file)
        {
            FixedRowFile<RepositoryWritingActivityRow>.Write(ref row, file);
        }
    }
}
