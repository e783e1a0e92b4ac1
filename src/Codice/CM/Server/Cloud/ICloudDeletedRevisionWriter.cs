/*
 * Records deleted revisions by id and byte size, then closes the writer.
 */
namespace Codice.CM.Server.Cloud
{
    public interface ICloudDeletedRevisionWriter
    {
        void WriteDeletedRevision(int revId, long revSize);
        void Close();
    }
}
