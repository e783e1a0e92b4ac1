/*
 * Gives a revision's data path on disk, downloads everything at once, or clears what it holds.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public interface IPlasticCachedDownloader
    {
        string GetDataDiskPath(RevisionInfo revInfo);
        void DownloadAll();
        void Clear();
    }
}
