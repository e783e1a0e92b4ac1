using RepositoryBackup;

namespace DatalayerFs.Backup
{
    /// <summary>
    /// Backup storage target for Google Cloud Storage.
    /// </summary>
    partial class UploadBackupToGoogle : IBackupStorage
    {
    }
}
