/*
 * Adapters that expose LibGit2Sharp download, pack-building and upload progress through
 * SyncPhase.IStatusProvider, so StatusContainer and SyncPhase can poll them. Download and pack
 * progress count objects; upload progress counts bytes.
 */
namespace Codice.Foreign
{
    internal class DownloadPackageProgress :SyncPhase.IStatusProvider
    {
        internal DownloadPackageProgress(LibGit2Sharp.Remote remote)
        {
            mRemote = remote;
        }


        public long GetTotal()
        {
            return mRemote.Stats.TotalObjectCount;
        }

        public long GetCurrent()
        {
            return mRemote.Stats.ReceivedObjectCount;
        }

        LibGit2Sharp.Remote mRemote;
    }

    internal class CreatePackageProgress : SyncPhase.IStatusProvider
    {
        internal CreatePackageProgress(LibGit2Sharp.PackBuilder packBuilder)
        {
            mPackBuilder = packBuilder;
            // The total is captured once here, so objects added to the pack builder later are not
            // counted. Written is read live on each poll.
            mTotal = mPackBuilder.ObjectCount;
        }

        public long GetTotal()
        {
            return mTotal;
        }

        public long GetCurrent()
        {
            return (long)mPackBuilder.Written;
        }

        LibGit2Sharp.PackBuilder mPackBuilder;
        long mTotal;
    }

    internal class UploadPackageProgress:  SyncPhase.IStatusProvider
    {
        internal UploadPackageProgress(LibGit2Sharp.Remote remote)
        {
            mRemote = remote;
        }

        public long GetTotal()
        {
            // These are byte counts, matching the upload phase that StatusContainer creates with
            // bIsDataSize set.
            return mRemote.TotalBytes;
        }

        public long GetCurrent()
        {
            return mRemote.Bytes;
        }

        LibGit2Sharp.Remote mRemote;
    }
}
