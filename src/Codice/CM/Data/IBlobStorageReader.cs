/*
 * Reads one blob segment by object id and segment, and tells which data kinds are external.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IBlobStorageReader
    {
        byte[] ReadBlob(long objId, long segment);
        bool IsExternalData(RevisionDataType dataType);
    }
}
