/*
 * Deletes one blob segment of an object, given the kind of revision data it holds.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IBlobStorageDeleter
    {
        bool HasStorageExternalData { get; }

        void DeleteBlob(
            long objId,
            long segment,
            RevisionDataType dataType);
    }
}
