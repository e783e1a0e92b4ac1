/*
 * Chooses the backup storage backend from the file-system configuration, checking S3, then Azure,
 * then Google, and returning the first one whose required settings are all non-empty. Each backend
 * gets the server id plus the organization and repository ids. The result is null when no backend
 * is configured, so callers must handle that case.
 */
using Codice.CM.Common;

namespace DatalayerFs.Backup
{
    internal static class BuildBackupStorage
    {
        internal static RepositoryBackup.IBackupStorage Build(
            FsConf fsConf,
            uint orgId,
            RepId repId)
        {
            // S3 is chosen only when all four S3 settings are present, and it wins even if Azure
            // or Google settings are also filled in.
            if (!string.IsNullOrEmpty(fsConf.CloudAccessKeyId_S3) &&
                !string.IsNullOrEmpty(fsConf.CloudSecretAccessKey_S3) &&
                !string.IsNullOrEmpty(fsConf.CloudRegion_S3) &&
                !string.IsNullOrEmpty(fsConf.CloudBucket_S3))
            {
                return new UploadBackupToS3(
                    fsConf.CloudAccessKeyId_S3,
                    fsConf.CloudSecretAccessKey_S3,
                    fsConf.CloudRegion_S3,
                    fsConf.CloudBucket_S3,
                    fsConf.ServerId,
                    orgId,
                    repId);
            }

            if (!string.IsNullOrEmpty(fsConf.CloudConnectionString_Azure))
            {
                return new UploadBackupToAzure(
                   fsConf.CloudConnectionString_Azure,
                   fsConf.ServerId,
                   orgId,
                   repId);
            }

            if (!string.IsNullOrEmpty(fsConf.CloudPrivateKeyFile_Google) &&
                !string.IsNullOrEmpty(fsConf.CloudBucket_Google))
            {
                return new UploadBackupToGoogle(
                    fsConf.CloudPrivateKeyFile_Google,
                    fsConf.CloudBucket_Google,
                    fsConf.ServerId,
                    orgId,
                    repId);
            }

            // None of the three backends has complete settings.
            return null;
        }
    }
}
