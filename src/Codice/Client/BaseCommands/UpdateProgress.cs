/*
 * Tracks the progress of an update so one thread can report counts while another reads them.
 * SetTotals sets the totals and ends the calculating phase. The Add methods raise the done
 * counters as files download and operations apply, and the getters and most setters take mLock.
 * Error messages and added, changed, deleted and moved paths are gathered in public collections.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands
{
    public class UpdateProgress
    {
        long mSizeToDownload;
        long mDownloadedSize;
        long mFilesToDownload;
        long mDownloadedFiles;
        long mOperationsToApply;
        long mAppliedOperations;
        bool mbIsCanceled;
        long mCurrentSize;

        public long SizeToDownload {
            get { lock (mLock) {return mSizeToDownload;} }
        }

        public long DownloadedSize {
            get { lock (mLock) { return mDownloadedSize; } }
        }

        public long FilesToDownload {
            get { lock (mLock) { return mFilesToDownload; } }
        }

        public long DownloadedFiles {
            get { lock (mLock) { return mDownloadedFiles; } }
        }

        public long OperationsToApply {
            get { lock (mLock) { return mOperationsToApply; } }
        }

        public long AppliedOperations {
            get { lock (mLock) { return mAppliedOperations; } }
        }

        public string CurrentFile {
            get { lock (mLock) { return mCurrentFile; } }
        }

        public long CurrentSize {
            get { lock (mLock) { return mCurrentSize; } }
        }

        public bool IsCalculating {
            get { lock (mLock) { return mbIsCalculating; } }
        }

        public bool IsCanceled {
            get { lock (mLock) { return mbIsCanceled; } }
        }

        public readonly List<ErrorMessage> ErrorMessages =
            new List<ErrorMessage>();

        /// <summary>
        /// Records only the exception's Message, not its type or stack.
        /// </summary>
        public void AddErrorMessage(
            string path, System.Exception ex)
        {
            AddErrorMessage(path, ex.Message);
        }

        public void AddErrorMessage(string path, string error)
        {
            lock (mLock)
            {
                ErrorMessages.Add(new ErrorMessage(path, error));
            }
        }

        public void AddDownloadedSize(long size)
        {
            lock (mLock)
            {
                mDownloadedSize += size;
            }
        }

        /// <summary>
        /// A downloaded file also counts as an applied operation, so AppliedOperations includes
        /// downloads.
        /// </summary>
        public void AddDownloadedFile()
        {
            lock (mLock)
            {
                mDownloadedFiles++;
                mAppliedOperations++;
            }
        }

        public void AddAppliedOperation()
        {
            lock (mLock)
            {
                mAppliedOperations++;
            }
        }

        public void SetCurrentFile(string path)
        {
            lock (mLock)
            {
                mCurrentFile = path;
            }
        }

        public void SetCurrentSize(long size)
        {
            lock (mLock)
            {
                mCurrentSize = size;
            }
        }

        public void Cancel()
        {
            lock (mLock)
            {
                mbIsCanceled = true;
            }
        }

        /// <summary>
        /// The int counts widen to long fields, and clearing mbIsCalculating tells readers the
        /// totals are now set.
        /// </summary>
        public void SetTotals(
            long totalSizeToDownload,
            int totalFilesToDownload,
            int totalOpsToApply)
        {
            lock (mLock)
            {
                mSizeToDownload = totalSizeToDownload;
                mOperationsToApply = totalOpsToApply;
                mFilesToDownload = totalFilesToDownload;
                mbIsCalculating = false;
            }
        }

        /// <summary>
        /// Raises only the file total and leaves SizeToDownload as it was.
        /// </summary>
        public void AddMissingFilesToDownload(int numMissingFilesToDownload)
        {
            lock (mLock)
            {
                mFilesToDownload += numMissingFilesToDownload;
            }
        }

        /// <summary>
        /// Removes a file from both download totals and counts it as applied. Example: after
        /// SetTotals(1000, 4, 6), a 200-byte file leaves 800 bytes, 3 files and 1 applied
        /// operation.
        /// </summary>
        public void SetFileUneededToDownload(long fileSize)
        {
            mSizeToDownload -= fileSize;
            mFilesToDownload--;
            mAppliedOperations++;
        }

        /// <summary>
        /// Each Add*Path method appends one entry in call order, and duplicates are kept in the
        /// lists.
        /// </summary>
        public readonly List<string> AddedPaths = new List<string>();
        public readonly List<string> ChangedPaths = new List<string>();
        public readonly List<string> DeletedPaths = new List<string>();
        public readonly Dictionary<string, string> MovedPaths = new Dictionary<string, string>();

        public void AddAddedPath(string path)
        {
            AddedPaths.Add(path);
        }

        public void AddChangedPath(string path)
        {
            ChangedPaths.Add(path);
        }

        public void AddDeletedPath(string path)
        {
            DeletedPaths.Add(path);
        }

        /// <summary>
        /// Keyed by source path, so adding the same source twice throws ArgumentException.
        /// </summary>
        public void AddMovedPath(
            string sourcePath,
            string destinationPath)
        {
            MovedPaths.Add(sourcePath, destinationPath);
        }

        /// <summary>
        /// Stays true until SetTotals supplies the totals.
        /// </summary>
        bool mbIsCalculating = true;
        string mCurrentFile = string.Empty;
        object mLock = new object();
    }
}
