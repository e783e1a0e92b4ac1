/*
 * Uploads a repository directory tree to a backup storage, under a folder named after a UTC
 * timestamp, and prunes older copies. Before any file is uploaded, a "not completed" marker file
 * is written into that folder. The marker is deleted only after every file has been uploaded, so
 * DeleteOldCopiesAsync can first remove interrupted copies and then delete the oldest timestamped
 * folders beyond the keep count. Progress lives in one Progress object guarded by a lock. The
 * storage reports partial bytes for the current file through IUploadNotifier, and the upload loop
 * folds them into the completed total after each file. Other threads poll GetProgress and
 * IsFinished while BackupRepositoryAsync runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using Codice.LogWrapper;

namespace DatalayerFs.Backup
{
    /// <summary>
    /// The instance passes itself as the notifier on each upload, so byte reports from the storage
    /// land in this object's progress.
    /// </summary>
    public class RepositoryBackup : RepositoryBackup.IUploadNotifier
    {
        /// <summary>
        /// Relative paths given to the storage use '/' and start with the timestamp folder name.
        /// DeleteOldCopiesAsync parses each name returned by ListDirectoriesAsync with DATE_FORMAT,
        /// and ParseExact throws on any name that does not match.
        /// </summary>
        public interface IBackupStorage
        {
            Task UploadFileAsync(
                Stream file,
                string relativePath,
                IUploadNotifier uploadNotifier,
                CancellationToken cancellationToken);

            Task DeleteFileAsync(
                string relativePath,
                CancellationToken cancellationToken);

            Task DeleteDirectoryAsync(
                string relativePath,
                CancellationToken cancellationToken);

            Task<List<string>> ListDirectoriesAsync(
                CancellationToken cancellationToken);

            Task<bool> FileExists(
                string relativePath,
                CancellationToken cancellationToken);
        }

        public interface IUploadNotifier
        {
            /// <summary>
            /// The value is the byte count uploaded so far for the current file; it replaces the
            /// previous value rather than adding to it.
            /// </summary>
            void BytesUploaded(long bytes);
        }

        public class Progress
        {
            public Exception Error { get; set; }

            public DateTime StartTime { get; set; }
            public long UploadedBytes { get; set; }
            /// <summary>
            /// Bytes of the file currently being uploaded; this resets to 0 once that file
            /// completes.
            /// </summary>
            public long InProgressUploadedBytes { get; set; }
            public long TotalBytes { get; set; }
            public long TotalUploadedBytes { get { return UploadedBytes + InProgressUploadedBytes; } }
            public long ElapsedMilliseconds { get { return (long)(DateTime.Now - StartTime).TotalMilliseconds; } }
        }

        /// <summary>
        /// Returns a copy taken under the lock, with completed and in-progress bytes merged into
        /// UploadedBytes. For example, 3000 completed bytes plus 500 bytes of the current file give
        /// UploadedBytes 3500.
        /// </summary>
        public Progress GetProgress()
        {
            lock (mLock)
            {
                return new Progress()
                {
                    Error = mProgress.Error,
                    TotalBytes = mProgress.TotalBytes,
                    UploadedBytes = mProgress.TotalUploadedBytes,
                    StartTime = mProgress.StartTime,
                };
            }
        }

        /// <summary>
        /// The flag is volatile so polling threads see updates. It also becomes true after a
        /// cancellation or a caught error, so callers check Progress.Error to tell the outcomes
        /// apart.
        /// </summary>
        public bool IsFinished()
        {
            return mIsFinished;
        }

        public async Task BackupRepositoryAsync(
            DateTime utcNow,
            string repositoryBasePath,
            IBackupStorage backupStorage,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            mIsFinished = false;
            Stack<string> folders = new Stack<string>();
            // This check and the null storage check throw to the caller instead of recording the
            // error in Progress.Error.
            if (!Directory.Exists(repositoryBasePath))
                throw new System.IO.DirectoryNotFoundException("Could not find directory " + repositoryBasePath);
            folders.Push(repositoryBasePath);

            if (backupStorage == null)
            {
                throw new ArgumentNullException("backupStorage");
            }

            // A cancellation before any work sets the finished flag and leaves the progress values
            // untouched.
            if (cancellationToken.IsCancellationRequested)
            {
                mLog.DebugFormat("Operation cancelled: {0}", repositoryBasePath);
                mIsFinished = true;
                return;
            }

            lock (mLock)
            {
                mProgress.Error = null;
                mProgress.UploadedBytes = 0;
                // The total comes from a full recursive scan made before uploading starts.
                mProgress.TotalBytes = GetDirectorySizeRecursively(repositoryBasePath);
                mProgress.StartTime = DateTime.Now;
            }

            mLog.DebugFormat("Starting backup for folder {0}. Total {1} bytes", repositoryBasePath, mProgress.TotalBytes);

            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                try
                {
                    long uploadedBytes = 0;
                    // The marker goes up first, so an interruption at any later point leaves the
                    // copy marked as unfinished.
                    await SetBackupAsNotCompleted(backupStorage, this, utcNow, cancellationToken);

                    // Depth-first walk using an explicit stack: the subdirectories are pushed
                    // first, then the current directory's files are uploaded.
                    while (folders.Count > 0)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Returning here skips SetBackupAsCompleted, so the marker stays and
                            // DeleteOldCopiesAsync later treats this copy as incomplete. The
                            // finally block still sets the finished flag.
                            return;
                        }

                        string basePath = folders.Pop();

                        foreach (string folder in Directory.GetDirectories(basePath))
                        {
                            folders.Push(folder);
                        }

                        foreach (string file in Directory.GetFiles(basePath))
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                mLog.DebugFormat("Operation cancelled: {0}", repositoryBasePath);
                                return;
                            }

                            // FileShare.ReadWrite lets the file be opened even while other
                            // processes hold it open for writing.
                            using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                await backupStorage.UploadFileAsync(fileStream, ConvertToRemotePath(utcNow, repositoryBasePath, file), this, cancellationToken);
                                uploadedBytes += fileStream.Length;

                                lock (mLock)
                                {
                                    // Clearing the in-progress count while adding the file's
                                    // length keeps this file from being counted twice in
                                    // TotalUploadedBytes.
                                    mProgress.InProgressUploadedBytes = 0;
                                    mProgress.UploadedBytes = uploadedBytes;
                                }
                            }
                        }
                    }

                    // Removing the marker is what marks this timestamped folder as a complete
                    // copy.
                    await SetBackupAsCompleted(backupStorage, utcNow, cancellationToken);
                }
                catch (Exception e)
                {
                    // Errors from the walk or the storage are logged and stored in Progress.Error
                    // instead of being rethrown, and the marker is left in place.
                    mLog.ErrorFormat("Backup for repository {0} failed: {1}", repositoryBasePath, e.Message);
                    mLog.DebugFormat("StackTrace: {0}{1}", System.Environment.NewLine, e.StackTrace);

                    lock (mLock)
                    {
                        mProgress.Error = e;
                    }
                }
            }
            finally
            {
                // Runs on success, cancellation and caught errors alike.
                mIsFinished = true;

                mLog.DebugFormat("Backup for repository {0} finished in {1}ms", repositoryBasePath, stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// First deletes every copy that still holds the marker, then deletes the oldest of the
        /// remaining copies until at most maxBackupCopiesToKeep remain.
        /// </summary>
        public static async Task DeleteOldCopiesAsync(
            int maxBackupCopiesToKeep,
            IBackupStorage backupStorage,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            List<string> subFolders = await backupStorage.ListDirectoriesAsync(cancellationToken);

            // first delete folders that have not finished
            for (int i = subFolders.Count - 1; i >= 0; --i)
            {
                // Walking from the end lets RemoveAt(i) drop an entry without shifting the entries
                // that have not been checked yet.
                string subFolder = subFolders[i];
                string relativePath = string.Format("{0}/{1}", subFolder, NOT_COMPLETED_BACKUP_FILE_NAME);
                bool exists = await backupStorage.FileExists(relativePath, cancellationToken);

                if (exists)
                {
                    await backupStorage.DeleteDirectoryAsync(subFolder, cancellationToken);
                    subFolders.RemoveAt(i);
                }
            }

            // This count covers only the completed copies, because the unfinished ones were
            // already removed.
            if (subFolders.Count <= maxBackupCopiesToKeep)
                return;

            List<DateTime> copyDates =
                (from c in subFolders select DateTime.ParseExact(c, DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture))
                .ToList();
            // Sorting the parsed dates ascending puts the oldest copies first.
            copyDates.Sort();

            // With 7 copies and a keep count of 5, indexes 0 and 1 (the two oldest) are deleted.
            // The folder name is rebuilt from the parsed date, which round-trips because the
            // format keeps whole seconds.
            for (int i = 0; i < copyDates.Count - maxBackupCopiesToKeep; ++i)
            {
                await backupStorage.DeleteDirectoryAsync(GetBackupFolderName(copyDates[i]), cancellationToken);
            }
        }

        /// <summary>
        /// Called by the storage during an upload; the lock keeps this write from interleaving with
        /// GetProgress and the loop's updates.
        /// </summary>
        void IUploadNotifier.BytesUploaded(long uploadedBytes)
        {
            lock (mLock)
            {
                mProgress.InProgressUploadedBytes = uploadedBytes;
            }
        }

        /// <summary>
        /// Path.GetTempFileName creates an empty file, so the marker uploaded here has zero bytes.
        /// The temp file is deleted even if the upload fails.
        /// </summary>
        static async Task SetBackupAsNotCompleted(
            IBackupStorage backupStorage,
            IUploadNotifier uploadNotifier,
            DateTime utcNow,
            CancellationToken cancellationToken)
        {
            string tempFile = Path.GetTempFileName();

            try
            {
                using (FileStream fileStream = File.OpenRead(tempFile))
                {
                    await backupStorage.UploadFileAsync(fileStream, GetTargetRemotePath(utcNow, NOT_COMPLETED_BACKUP_FILE_NAME), uploadNotifier, cancellationToken);
                }
            }
            finally
            {
                File.Delete(tempFile);
            }
        }

        static async Task SetBackupAsCompleted(IBackupStorage backupStorage, DateTime utcNow, CancellationToken cancellationToken)
        {
            await backupStorage.DeleteFileAsync(GetTargetRemotePath(utcNow, NOT_COMPLETED_BACKUP_FILE_NAME), cancellationToken);
        }

        /// <summary>
        /// For base "/repos/r1" and file "/repos/r1/a/b.dat", the relative path becomes "a/b.dat",
        /// stored as "&lt;timestamp folder&gt;/a/b.dat"; OS separators become '/'.
        /// </summary>
        static string ConvertToRemotePath(DateTime utcNow, string basePath, string file)
        {
            string relativePath = Path.GetRelativePath(basePath, file).Replace(Path.DirectorySeparatorChar, '/');
            return GetTargetRemotePath(utcNow, relativePath);
        }

        static string GetTargetRemotePath(DateTime utcNow, string relativePath)
        {
            return string.Format("{0}/{1}", GetBackupFolderName(utcNow), relativePath);
        }

        static readonly ILog mLog = LogManager.GetLogger("RepositoryBackup");

        /// <summary>
        /// Uses the invariant culture so the name matches the ParseExact in DeleteOldCopiesAsync;
        /// the DateTime is formatted as given, without converting time zones.
        /// </summary>
        static string GetBackupFolderName(DateTime utcDate)
        {
            return utcDate.ToString(DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sums the lengths of all files in every subdirectory.
        /// </summary>
        static long GetDirectorySizeRecursively(string basePath)
        {
            long size = 0;
            DirectoryInfo dirInfo = new DirectoryInfo(basePath);

            foreach (FileInfo fInfo in dirInfo.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                size += fInfo.Length;
            }

            return size;
        }

        volatile bool mIsFinished = false;
        readonly Progress mProgress = new Progress();
        readonly object mLock = new object();
        /// <summary>
        /// The format has one-second resolution, so two backups started in the same second share a
        /// folder.
        /// </summary>
        const string DATE_FORMAT = "yyyy-MM-dd-HH-mm-ss";

        public const string NOT_COMPLETED_BACKUP_FILE_NAME = "not-completed-backup";
    }
}
