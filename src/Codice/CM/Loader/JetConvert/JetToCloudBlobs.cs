/*
 * Walks the repository list and, for each repository, finds the blobs of its non-empty file
 * revisions, groups them by data file and hands them to DumpBlobs for caching and upload. Dump
 * runs on the worker thread while the console thread polls GetStatus. All progress therefore lives
 * in one Status object guarded by mProgressLock and is handed out only as a copy.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetConvert
{
    internal class JetToCloudBlobs
    {
        /// <summary>
        /// Mutable progress record with open fields; the copy made by GetStatus keeps readers from
        /// seeing a half-applied update.
        /// </summary>
        internal class Status
        {
            internal int CurrentRepNumber;
            internal int TotalRepNumber;
            internal string CurrentRep;
            internal bool HasFinished;
            internal string CurrentPhase;
            internal int TotalBlobs;

            public Status(
                int currentRepNumber, int totalRepNumber, 
                string currentRep, bool hasFinished, string currentPhase,
                int totalBlobs)
            {
                CurrentRepNumber = currentRepNumber;
                TotalRepNumber = totalRepNumber;
                CurrentRep = currentRep;
                HasFinished = hasFinished;
                CurrentPhase = currentPhase;
                TotalBlobs = totalBlobs;
            }
        }

        Status mStatus = new Status(0, 0, string.Empty, false, string.Empty, 0);
        readonly object mProgressLock = new object();

        internal void Dump(
            uint orgId,
            List<RepositoryRow> repositories,
            StorageFiles storageFiles,
            UploadToCloud uploadToCloud,
            string writeCacheBasePath)
        {
            for (int i = 0; i < repositories.Count; i++)
            {
                RepId repId = new RepId(repositories[i].Id, repositories[i].ModuleId);

                UpdateStatus(
                    i + 1, repositories.Count, repositories[i].Name,
                    false, "Extracting blobs");

                // Only revisions with a non-negative id, a positive size and a non-directory type
                // count, and their ids select the blob index entries.
                HashSet<int> nonEmptyFileRevIds = ReadFileRevisions.ReadNonEmptyFileRevisionsIds(
                    storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

                List<BlobIndex> blobIndexesToRead = BlobReader.ReadOffsetsFromIndexByObjectId(
                    nonEmptyFileRevIds, storageFiles.GetRepositoryBlobIndexFile(orgId, repId));

                // TotalBlobs grows with each repository, so it is a running sum until the last
                // repository is indexed: 120 and then 80 entries read as 120, then 200.
                IncreaseTotalBlobsProgress(blobIndexesToRead.Count);

                Dictionary<uint, List<BlobIndex>> blobsPerBlobDataFile =
                    BlobReader.GroupByFileNumber(blobIndexesToRead, storageFiles.BlobDataFileSize);

                UpdateStatus(
                    i + 1, repositories.Count, repositories[i].Name,
                    false, "Writing to cache");

                // Each repository is fully cached and queued before the next is indexed. An
                // exception here ends the loop and skips the Finished status.
                DumpBlobs.ForCloud(orgId, repId, blobsPerBlobDataFile, storageFiles,
                    uploadToCloud, writeCacheBasePath);
            }

            // Clearing the name and setting HasFinished makes BuildProgress drop the repo label
            // and stop appending Calculating.
            UpdateStatus(
                repositories.Count, repositories.Count, string.Empty,
                true, "Finished");
        }

        void IncreaseTotalBlobsProgress(int count)
        {
            lock (mProgressLock)
            {
                mStatus.TotalBlobs += count;
            }
        }

        internal Status GetStatus()
        {
            lock (mProgressLock)
            {
                return new Status(
                    mStatus.CurrentRepNumber, mStatus.TotalRepNumber,
                    mStatus.CurrentRep, mStatus.HasFinished, mStatus.CurrentPhase,
                    mStatus.TotalBlobs);
            }
        }

        /// <summary>
        /// Leaves TotalBlobs untouched, so phase updates never reset the running blob count.
        /// </summary>
        internal void UpdateStatus(
            int current, int total, string name, 
            bool bHasFinished, string phase)
        {
            lock (mProgressLock)
            {
                mStatus.CurrentRepNumber = current;
                mStatus.TotalRepNumber = total;
                mStatus.CurrentRep = name;
                mStatus.HasFinished = bHasFinished;
                mStatus.CurrentPhase = phase;
            }
        }
    }
}
