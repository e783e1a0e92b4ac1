/*
 * Downloads a git pack for a pull into a fresh temp folder. The constructor subscribes to the
 * Remote's progress, commit-request and lookup events. Download pushes a compressing phase,
 * fetches only when the remote says it needs a pack, and returns the first entry in the folder or
 * null. The callbacks answer negotiation from the sync provider and record call counts and elapsed
 * milliseconds for GitPuller's perf log.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    internal class PackageDownloader
    {
        internal PackageDownloader(
            Remote remote, IForeignChangesetProvider syncProvider, StatusContainer status)
        {
            mSyncProvider = syncProvider;
            mStatus = status;
            // The folder is not created here; when no pack was fetched, GetDownloadedPackage finds
            // it missing or empty and returns null.
            mDownloadFolder = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());
            mRemote = PrepareForNegotiation(remote);
        }

        internal string Download()
        {
            mCompressionPhase = new SyncPhase(
                PhaseIdentifier.Compressing, "BISYNC_COMPRESSING", 0);
            mStatus.Push(mCompressionPhase);

            mStatus.SetDownloadProgress(new DownloadPackageProgress(mRemote));
            DownloadPackage();
            return GetDownloadedPackage();
        }

        internal void Dispose()
        {
            TmpFolder.DeleteFolder(mDownloadFolder);
        }

        Remote PrepareForNegotiation(Remote remote)
        {
            remote.Progress += remote_Progress;
            remote.RequestCommits += RequestCommits;
            remote.Lookup += LookupRequest;

            return remote;
        }

        /// <summary>
        /// Updates the compressing phase from resolving-channel messages; for example, "Compressing
        /// objects: 40% (4/10)" gives 4 of 10. A message that yields zero for either number is
        /// ignored.
        /// </summary>
        void remote_Progress(object sender, ProgressEventArgs args)
        {
            if (args.Channel != Channel.Resolving)
                return;

            string progressString = Encoding.ASCII.GetString(args.Data);

            long currentPos = GetNumberFromString(progressString, '(', '/');
            long total = GetNumberFromString(progressString, '/', ')');
            if (currentPos == 0 || total == 0)
                return;

            mCompressionPhase.SetStatus(currentPos, total);
        }

        /// <summary>
        /// Returns the number between the first begin character and the first end character. It
        /// returns 0 for empty text, text without "Compressing", a missing or misordered delimiter,
        /// or a non-numeric value.
        /// </summary>
        static long GetNumberFromString(string message, char begin, char end)
        {
            if (string.IsNullOrEmpty(message))
                return 0;

            if (!message.Contains(COMPRESSING_KEY))
                return 0;

            int startPos = message.IndexOf(begin);
            int endPos = message.IndexOf(end);

            if (startPos == -1 || endPos == -1)
                return 0;

            if (startPos >= endPos)
                return 0;

            string currentPos = message.Substring(startPos + 1, endPos - startPos - 1);

            long result;
            if (!long.TryParse(currentPos, out result))
                return 0;

            return result;
        }

        void DownloadPackage()
        {
            if (!mRemote.NeedsPack)
                return;

            mRemote.Download(mDownloadFolder);
        }

        string GetDownloadedPackage()
        {
            if (!Directory.Exists(mDownloadFolder))
                return null;

            string[] entries = Directory.GetFileSystemEntries(mDownloadFolder);
            if (entries == null || entries.Length == 0)
                return null;

            Thread.Sleep(1000);
            return entries[0];
        }

        /// <summary>
        /// Converts the provider's most recent synchronized revisions, requested up to MAX_HAVE of
        /// them, into ObjectIds for the negotiation.
        /// </summary>
        List<ObjectId> RequestCommits(object sender)
        {
            long begin = Environment.TickCount;

            List<ObjectId> ids = new List<ObjectId>();
            List<string> idStrings = mSyncProvider.GetLatestSynchronized(MAX_HAVE);
            foreach(string id in idStrings)
            {
                ids.Add(new ObjectId(id));
            }

            RequestsCommitsInfo.TimeElapsed += Environment.TickCount - begin;
            RequestsCommitsInfo.CallCount++;
            return ids;
        }

        /// <summary>
        /// Tells the negotiation whether the sync provider already has the object with this id.
        /// </summary>
        public bool LookupRequest(object sender, ObjectId id)
        {
            long begin = Environment.TickCount;

            bool bIsAvailable = mSyncProvider.Exists(id.ToString());

            LookupRequestInfo.TimeElapsed += Environment.TickCount - begin;
            LookupRequestInfo.CallCount++;

            return bIsAvailable;
        }

        internal class CallBackInformation
        {
            internal long TimeElapsed;
            internal int CallCount;
        }

        /// <summary>
        /// Read by GitPuller for logging; counts and times accumulate over the downloader's
        /// lifetime.
        /// </summary>
        internal CallBackInformation RequestsCommitsInfo = new CallBackInformation();
        internal CallBackInformation LookupRequestInfo = new CallBackInformation();

        const int MAX_HAVE = 10;

        Remote mRemote;
        string mDownloadFolder;
        IForeignChangesetProvider mSyncProvider;
        StatusContainer mStatus;
        SyncPhase mCompressionPhase;

        const string COMPRESSING_KEY = "Compressing";
    }
}
