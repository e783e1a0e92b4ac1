/*
 * Saves a blob segment, and decides whether given data, or a data kind and size, is stored
 * externally.
 */
namespace Codice.CM.Data
{
    public interface IBlobStorageWriter
    {
        void SaveBlob(long objId, byte[] data, long segment);
        bool IsExternalData(ObjectData data);
        bool IsExternalData(RevisionDataType dataType, int dataSize);
    }
}
