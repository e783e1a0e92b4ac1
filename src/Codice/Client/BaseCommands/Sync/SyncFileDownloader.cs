/*
 * Serves the tree builder and the xlink pusher with files on disk. Paths for revision data come
 * from a cached downloader and temporary paths from a set of temp files. RemoveDownloadedFiles
 * clears both.
 */
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Sync.Xlinks.Git;
using Codice.CM.Common;

using SyncData = Codice.Client.BaseCommands.Sync.Pull.Data;

namespace Codice.Client.BaseCommands.Sync
{
    public class SyncFileDownloader :
        ForeignTreeBuilder.IFileDownloader,
        GitXlinkPusher.IDownloader
    {
        public SyncFileDownloader(RepositoryInfo repInfo)
        {
            mDownloader = new PlasticCachedDownloader(repInfo);
        }

        /// <summary>
        /// Asks the cached downloader for the disk path of the revision's data.
        /// </summary>
        public string GetDiskFile(RevisionInfo revInfo)
        {
            return mDownloader.GetDataDiskPath(revInfo);
        }

        public string GetTmpDiskPath()
        {
            return mTmpFiles.GetTmpFile();
        }

        public void DownloadAll()
        {
            mDownloader.DownloadAll();
        }

        public void RemoveDownloadedFiles()
        {
            mDownloader.Clear();
            mTmpFiles.RemoveTmpFiles();
        }

        PlasticCachedDownloader mDownloader;
        TmpFiles mTmpFiles = new TmpFiles();
    }
}
