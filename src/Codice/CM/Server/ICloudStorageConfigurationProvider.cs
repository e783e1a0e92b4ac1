/*
 * Returns the cloud storage configuration for a repository, and a Sas configuration for a chosen
 * access mode.
 */
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public interface ICloudStorageConfigurationProvider
    {
        CloudStorageConfiguration GetStorageConfiguration(RepId repId);
        CloudStorageSasConfiguration GetStorageSasConfiguration(RepId repId, CloudStorageAccessModes accessMode);
    }
}
