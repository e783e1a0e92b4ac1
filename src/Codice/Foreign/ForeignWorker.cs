namespace Codice.Foreign
{
    public enum SyncStatus
    {
        /// <summary>
        /// Declared on one line with implicit values; keep order if these values are stored.
        /// </summary>
        Pull, Push, PullAndPush, Conflict, Nothing, MultipleHeads, TagBranch, RemoteDeleted, ExcludedBranch
    }

    /// <summary>
    /// Values are explicit and not in run order: Completed is 2, and SyncType is the highest at 10.
    /// </summary>
    public enum PhaseIdentifier
    {
        UpgradingMappings = 0,
        Compressing = 1,
        Completed = 2,
        ReceivingReferences = 3,
        Processing = 4,
        Importing = 5,
        Downloading = 6,
        Packaging = 7,
        Uploading = 8,
        Exporting = 9,
        SyncType = 10
    }

    public interface IForeignWorker
    {
        /// <summary>
        /// Checks whether a worker has been stopped because of an excepcion, a cancel operation or an error
        /// </summary>
        bool IsFinished();

        /// <summary>
        /// The worker is passed as an untyped object, so the implementation must cast it.
        /// </summary>
        void GetWorker(object o);
    }
}
