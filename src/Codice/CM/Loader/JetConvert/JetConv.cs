/*
 * Shrinks a jet blob store by copying to a new directory only the blobs whose object ids occur in
 * the repository's non-revision tables, and separately queues cloud uploads for a background
 * thread. ReadObjectIds collects row ids from fixed-row table files into one set. Shrink filters
 * the source blobs.idx records against that set and groups them by source data file. For each
 * group it copies each blob into numbered destination data files, then appends index rows that
 * point at the new offsets. UploadToCloud lets callers enqueue requests under a monitor lock while
 * one worker thread uploads them in batches.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;
using Codice.CM.Common.Serialization;
using DatalayerFs;
using static DatalayerFs.Cloud.UploadWriteCacheToCloud;
using DatalayerFs.DataQueries.Replication;
using DatalayerFs.Serializers;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace Codice.CM.Loader.JetConvert
{
    static class ReadObjectIds
    {
        /// <summary>
        /// Tables are read into one shared set, so an id found in several tables is stored once.
        /// The structSize passed for each table equals the row size its Storage builder opens the
        /// file with.
        /// </summary>
        internal static HashSet<int> ReadAllExceptRevisions(string basePath)
        {
            HashSet<int> result = new HashSet<int>();
            IMemoryMappedStorageFile itemsFile = Storage.GetRepositoryItemsFile(basePath);
            ReadTable(result, 33, itemsFile);

            //no revisions to synchronize.

            IMemoryMappedStorageFile csetsFile = Storage.GetRepositoryChangesetsFile(basePath);
            ReadTable(result, 53, csetsFile);

            IMemoryMappedStorageFile branchesFile = Storage.GetRepositoryBranchesFile(basePath);
            ReadTable(result, 52, branchesFile);

            IMemoryMappedStorageFile labelsFile = Storage.GetRepositoryLabelsFile(basePath);
            ReadTable(result, 48, labelsFile);

            IMemoryMappedStorageFile linksFile = Storage.GetRepositoryLinksFile(basePath);
            ReadTable(result, 44, linksFile);

            IMemoryMappedStorageFile linkrealsFile = Storage.GetRepositoryLinkRealizationsFile(basePath);
            ReadTable(result, 44, linkrealsFile);

            IMemoryMappedStorageFile attrFile = Storage.GetRepositoryAttributesFile(basePath);
            ReadTable(result, 44, attrFile);

            IMemoryMappedStorageFile attrrealsFile = Storage.GetRepositoryAttributeRealizationsFile(basePath);
            ReadTable(result, 52, attrrealsFile);

            IMemoryMappedStorageFile reviewsFile = Storage.GetRepositoryReviewsFile(basePath);
            ReadTable(result, 56, reviewsFile);

            IMemoryMappedStorageFile reviewcommentsFile = Storage.GetRepositoryReviewCommentsFile(basePath);
            ReadTable(result, 61, reviewcommentsFile);

            return result;
        }

        /// <summary>
        /// Treats the mapped file as fixed-size rows starting at byte 10 and reads the start of
        /// each row as an IdGuidRow. For structSize 33 the rows are read at offsets 10, 43, 76 and
        /// so on while the offset stays below the file size.
        /// </summary>
        unsafe static void ReadTable(HashSet<int> result, int structSize, IMemoryMappedStorageFile storageFile)
        {
            long fileSize;
            byte* ptr = storageFile.AcquireReadPointer(out fileSize);

            try
            {
                for (int i = 10; i < fileSize; i += structSize)
                {
                    IdGuidRow row = *((IdGuidRow*)(ptr + i));

                    // An id of -1 never enters the set.
                    if (row.Id == -1) continue;

                    result.Add(row.Id);
                }
            }
            finally
            {
                // Released in finally, so the read pointer is given back even if reading a row
                // throws.
                storageFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Each builder resolves basePath/&lt;folder&gt;/&lt;name&gt;.dat to a full path and opens
        /// it with the row size that ReadAllExceptRevisions later passes to ReadTable. The two
        /// review files pass 2 instead of 1 as the second Build argument.
        /// </summary>
        static class Storage
        {
            internal static IMemoryMappedStorageFile GetRepositoryAttributeRealizationsFile(string basePath)
            {
                string attrrealsFilePath = Path.Combine(basePath, "attributes", "attributereals.dat");
                return StandardPerfMemoryMappedFile.Build(Path.GetFullPath(attrrealsFilePath),
                    1, 52);
            }

            internal static IMemoryMappedStorageFile GetRepositoryAttributesFile(string basePath)
            {
                string attrFilePath = Path.Combine(basePath, "attributes", "attributes.dat");
                return StandardPerfMemoryMappedFile.Build(Path.GetFullPath(attrFilePath),
                    1, 44);
            }

            internal static IMemoryMappedStorageFile GetRepositoryBranchesFile(string basePath)
            {
                string branchesFilePath = Path.Combine(basePath, "branches", "branches.dat");
                return StandardPerfMemoryMappedFile.Build(Path.GetFullPath(branchesFilePath),
                    1, 52);
            }

            internal static IMemoryMappedStorageFile GetRepositoryChangesetsFile(string basePath)
            {
                string csetsFilePath = Path.Combine(basePath, "changesets", "changesets.dat");
                return StandardPerfMemoryMappedFile.Build(Path.GetFullPath(csetsFilePath),
                    1, 53);
            }

            internal static IMemoryMappedStorageFile GetRepositoryItemsFile(string basePath)
            {
                string itemsFilePath = Path.Combine(basePath, "items", "items.dat");
                return StandardPerfMemoryMappedFile.Build(Path.GetFullPath(itemsFilePath),
                    1, 33);
            }

            internal static IMemoryMappedStorageFile GetRepositoryLabelsFile(string basePath)
            {
                string labelsFilePath = Path.Combine(basePath, "labels", "labels.dat");
                return StandardPerfMemoryMappedFile.Build(Path.GetFullPath(labelsFilePath),
                    1, 48);
            }

            internal static IMemoryMappedStorageFile GetRepositoryLinkRealizationsFile(string basePath)
            {
                string linkrealsFilePath = Path.Combine(basePath, "links", "linkrealizations.dat");
                return StandardPerfMemoryMappedFile.Build(Path.GetFullPath(linkrealsFilePath),
                    1, 44);
            }

            internal static IMemoryMappedStorageFile GetRepositoryLinksFile(string basePath)
            {
                string linksFilePath = Path.Combine(basePath, "links", "links.dat");
                return StandardPerfMemoryMappedFile.Build(Path.GetFullPath(linksFilePath),
                    1, 44);
            }

            internal static IMemoryMappedStorageFile GetRepositoryReviewCommentsFile(string basePath)
            {
                string reviewCommentsFilePath = Path.Combine(basePath, "codereview", "reviewcomments.dat");
                return StandardPerfMemoryMappedFile.Build(Path.GetFullPath(reviewCommentsFilePath),
                    2, 61);
            }

            internal static IMemoryMappedStorageFile GetRepositoryReviewsFile(string basePath)
            {
                string reviewsFilePath = Path.Combine(basePath, "codereview", "reviews.dat");
                return StandardPerfMemoryMappedFile.Build(Path.GetFullPath(reviewsFilePath),
                    2, 56);
            }
        }
    }

    static class Shrink
    {
        /// <summary>
        /// Returns 0 on success and 1 on a rejected argument or any caught exception, printing the
        /// reason to the console instead of throwing.
        /// </summary>
        internal static int ToBackupDir(string blobsSourceDir, string dstDir, long blobDataFileSize)
        {
            if (!Directory.Exists(blobsSourceDir)
                || Path.GetDirectoryName(blobsSourceDir).Equals("blobs"))
            {
                Console.WriteLine("{0} is not a valid jet 'blobs' directory to shrink.", blobsSourceDir);
                return 1;
            }

            if (!Directory.Exists(dstDir)) Directory.CreateDirectory(dstDir);

            // Only files are counted, searched recursively, so a destination that holds nothing
            // but empty subdirectories is still accepted.
            int destinationDirItems = Directory.GetFiles(dstDir, "*", SearchOption.AllDirectories).Length;

            if (destinationDirItems != 0)
            {
                Console.WriteLine("{0} is not empty. Please specify another empty or unexistent dir.", dstDir);
                return 1;
            }

            try
            {
                Stopwatch cronometer = new Stopwatch();
                cronometer.Start();
                string mainRepoIndexFilePath = Path.Combine(blobsSourceDir, "blobs.idx");
                IMemoryMappedStorageFile idxFile = StandardPerfMemoryMappedFile.Build(
                    Path.GetFullPath(mainRepoIndexFilePath),
                    1, 21);
                // The repository root is the parent of the blobs directory, and the table folders
                // read by ReadObjectIds are resolved under it.
                string repoPath = Path.GetFullPath(Path.Combine(blobsSourceDir, ".."));
                HashSet<int> objIdsToHaveBlobs = ReadObjectIds.ReadAllExceptRevisions(repoPath);

                //BlobReads: Read all InxFile at once.
                List<BlobIndex> incomingRecordsFromIndex = BlobReader.ReadAll(idxFile);
                // Index records whose object id is not in the set, such as those of revisions, are
                // dropped here and never copied.
                List<BlobIndex> recordsToShrink = new List<BlobIndex>();
                foreach (BlobIndex index in incomingRecordsFromIndex)
                    if (objIdsToHaveBlobs.Contains(index.ObjectId))
                        recordsToShrink.Add(index);

                Console.WriteLine("Saving {0} blobs from [{1}] dir to [{2}] dir..."
                    , recordsToShrink.Count, blobsSourceDir, dstDir);
                // Grouping by source data file lets each source file be opened once for all of its
                // selected blobs.
                Dictionary<uint, List<BlobIndex>> offsetsGroupedByFile =
                    BlobReader.GroupByFileNumber(recordsToShrink, blobDataFileSize);
                BackupBlobs(blobDataFileSize, blobsSourceDir, dstDir, offsetsGroupedByFile);

                cronometer.Stop();
                Console.WriteLine("Finished. {0:hh\\:mm\\:ss}", cronometer.Elapsed);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: {0}", e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Mutable destination state shared across all groups. WriteData advances CurrentDataFile
        /// and CurrentDataFileNumber as files fill up, and WriteIndexes appends to IndexFile. Init
        /// must run before either of them.
        /// </summary>
        class DestinationBlobs
        {
            internal string DestinationDirPath;
            internal IMemoryMappedStorageFile IndexFile;
            internal LockedStorageFile CurrentDataFile;
            internal uint CurrentDataFileNumber;

            internal DestinationBlobs(string destinationDirPath)
            {
                DestinationDirPath = destinationDirPath;
                CurrentDataFileNumber = 0;
            }

            /// <summary>
            /// Creates and opens the destination blobs.idx with the same 21-byte row size as the
            /// source index. It also creates and opens data file number 0, which the constructor
            /// already selected.
            /// </summary>
            internal void Init()
            {
                string dstIndexFilePath = GetBlobIndexFilePath(DestinationDirPath);
                MemoryMappedStorageFile.Create(dstIndexFilePath, 1);
                IndexFile = StandardPerfMemoryMappedFile.Build(dstIndexFilePath,
                    1,
                    21);
                //First DataFile
                LockedStorageFile.Create(
                    GetDstDataFilePath(DestinationDirPath, CurrentDataFileNumber),
                    1);
                CurrentDataFile = BuildBlobDataFile(DestinationDirPath, CurrentDataFileNumber);
            }

            static string GetBlobIndexFilePath(string blobsDirPath)
            {
                return Path.GetFullPath(Path.Combine(blobsDirPath, "blobs.idx"));
            }

            static string GetDstDataFilePath(string dstDir, uint dstDataFileNum)
            {
                return Path.GetFullPath(Path.Combine(dstDir, GetBlobDataFileName(dstDataFileNum)));
            }
        }

        static void BackupBlobs(long blobDataFileSize, string blobsSourceDir,
            string dstDir,
            Dictionary<uint, List<BlobIndex>> offsetsGroupedByFile)
        {
            // Destination Files Init
            DestinationBlobs dstBlobsInfo = new DestinationBlobs(dstDir);
            dstBlobsInfo.Init();

            // One pooled 5,242,880-byte buffer backs every blob read. The same BlobRow holding it
            // is passed by ref through every copy and returned to the pool in finally.
            byte[] blobData = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(5242880);

            try
            {
                BlobRow blob = new BlobRow { Data = blobData };

                // Each group opens its own source data file while the destination state carries
                // over, so the blobs of later groups are appended after those of earlier ones.
                foreach (KeyValuePair<uint, List<BlobIndex>> item in offsetsGroupedByFile)
                    BackupFileDataBlobs(blobDataFileSize,
                        BuildBlobDataFile(blobsSourceDir, item.Key), item.Value, dstBlobsInfo, ref blob);
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(blobData);
            }
        }

        /// <summary>
        /// Copies one source file's blobs in list order and stores each new absolute offset in
        /// dataOffsets at the same position, so WriteIndexes can pair the i-th index with the i-th
        /// offset. The group's index rows are appended only after all of its blobs have been
        /// written.
        /// </summary>
        static void BackupFileDataBlobs(long blobDataFileSize,
            LockedStorageFile blobDataSrcFile,
            List<BlobIndex> blobIndexes,
            DestinationBlobs dstBlobsInfo, ref BlobRow blob)
        {
            long fileSize;
            PlasticBinaryReader srcReader = blobDataSrcFile.AcquireBinaryReader(out fileSize);
            List<long> dataOffsets = new List<long>(blobIndexes.Count);
            try
            {
                foreach (BlobIndex item in blobIndexes)
                {
                    // Stored offsets are absolute across the numbered data files, and
                    // GetFileOffset turns one into a position inside this file using
                    // blobDataFileSize.
                    long offset = DatalayerFs.Serializers.BlobReader.GetFileOffset(item.Offset, blobDataFileSize);

                    DatalayerFs.Serializers.BlobReader.ReadBufferedBlob(srcReader, offset, ref blob);

                    WriteData(dstBlobsInfo, blobDataFileSize, blob, dataOffsets);
                }

                WriteIndexes(dstBlobsInfo.IndexFile, blobIndexes, dataOffsets);
            }
            finally
            {
                blobDataSrcFile.ReleaseReader(srcReader);
            }
        }

        /// <summary>
        /// Appends one blob row to the current destination data file and records its absolute
        /// offset. That offset is the file number times blobDataFileSize plus the write position:
        /// file 2 with a size of 1,000,000 and position 500 gives 2,000,500.
        /// </summary>
        static void WriteData(DestinationBlobs dstBlobsInfo, long blobDataFileSize,
            BlobRow blob, List<long> dataOffsets)
        {
            long fileOffset = dstBlobsInfo.CurrentDataFileNumber * blobDataFileSize;
            long absoluteOffset;

            PlasticBinaryWriter writer =
                dstBlobsInfo.CurrentDataFile.AcquireBinaryWriterForAppend();

            try
            {
                // The header takes 7 bytes (2 for compression, 1 for the bool, 4 for the length),
                // so a 100-byte blob needs 107 bytes.
                int remainingLen = sizeof(short) + sizeof(bool) + sizeof(int) + blob.Length;

                // Roll over to the next data file until the row (header plus payload) fits before
                // blobDataFileSize, so a blob never straddles two files. The loop re-checks the
                // new file's append position, which is not assumed to be zero. A row larger than
                // a whole file is written on its own, right after the header of an empty file.
                while (writer.Position > LockedStorageFile.DATA_OFFSET &&
                    writer.Position + remainingLen > blobDataFileSize)
                {
                    dstBlobsInfo.CurrentDataFile.CommitForAppend(writer);
                    // Clearing writer after the commit keeps the catch block from rolling back an
                    // already committed writer if opening the next file fails.
                    writer = null;
                    dstBlobsInfo.CurrentDataFile = BuildBlobDataFile(
                        dstBlobsInfo.DestinationDirPath, ++dstBlobsInfo.CurrentDataFileNumber);
                    writer =
                        dstBlobsInfo.CurrentDataFile.AcquireBinaryWriterForAppend();
                    fileOffset = dstBlobsInfo.CurrentDataFileNumber * blobDataFileSize;
                }

                // Taken before the header is written, so the offset points at the start of the
                // row.
                absoluteOffset = fileOffset + writer.Position;
                writer.WriteInt16(blob.Compression);
                writer.WriteBool(blob.IsLast);
                writer.WriteInt32(blob.Length);

                if (blob.Length > 0) writer.WriteBytes(blob.Data, 0, blob.Length);

                dstBlobsInfo.CurrentDataFile.CommitForAppend(writer);
            }
            catch
            {
                if (writer != null) dstBlobsInfo.CurrentDataFile.RollbackForAppend(writer);
                throw;
            }
            // Recorded only after a successful commit, which keeps dataOffsets aligned with the
            // blobs actually written.
            dataOffsets.Add(absoluteOffset);
        }

        /// <summary>
        /// Reserves Count times 21 bytes at the end of the destination index and writes one row per
        /// source index. Each row copies ObjectId, Segment and Type and replaces Offset with the
        /// new position. The pointer advances by sizeof(BlobIndex) per row, which must equal the 21
        /// bytes reserved for each row.
        /// </summary>
        unsafe static void WriteIndexes(IMemoryMappedStorageFile dstBlobsIdxFile,
            List<BlobIndex> originalIndexesData,
            List<long> dataOffsets)
        {
            long writeByteLength = originalIndexesData.Count * 21;
            long offsetPosition;

            byte* ptr = dstBlobsIdxFile.AcquireAppendPointer(writeByteLength, out offsetPosition);
            try
            {
                BlobIndex* dstPointer = (BlobIndex*)(ptr + offsetPosition);

                BlobIndex row = new BlobIndex();

                for (int i = 0; i < originalIndexesData.Count; i++)
                {
                    row.ObjectId = originalIndexesData[i].ObjectId;
                    row.Segment = originalIndexesData[i].Segment;
                    row.Type = originalIndexesData[i].Type;
                    row.Offset = dataOffsets[i];
                    *dstPointer = row;
                    dstPointer++;
                }
            }
            catch
            {
                // On failure the release call receives zero instead of the reserved length.
                writeByteLength = 0;
                throw;
            }
            finally
            {
                dstBlobsIdxFile.ReleaseAppendPointer(writeByteLength);
            }
        }

        static LockedStorageFile BuildBlobDataFile(string baseBlobDir, uint numFile)
        {
            string dataFilename = GetBlobDataFileName(numFile);
            string filePath = Path.Combine(baseBlobDir, dataFilename);
            return LockedStorageFile.Build(filePath, 1);
        }

        /// <summary>
        /// Number 0 maps to blobs.dat and any other number n to blobs.n.dat, so 3 gives
        /// blobs.3.dat. Source and destination files are both named this way.
        /// </summary>
        static string GetBlobDataFileName(uint numFile)
        {
            return numFile == 0 ? "blobs.dat"
                : "blobs." + numFile + ".dat";
        }
    }

    /// <summary>
    /// A background worker drains a bounded pending list that Upload fills. mSyncLock guards
    /// mPending and the flags, and each change of state pulses all waiters so that producers, the
    /// worker and WaitForFinish re-check their own conditions.
    /// </summary>
    class UploadToCloud
    {
        readonly IUploadToCloud mUploadToCloud;
        readonly Thread mUploadThread;
        readonly int mMaxNumOfBucketUploadRequests;
        readonly object mSyncLock = new object();
        /// <summary>
        /// Replaced by a new list each time the worker takes a batch, so producers can keep adding
        /// while an upload runs outside the lock.
        /// </summary>
        volatile List<UploadRequest> mPending = new List<UploadRequest>();
        volatile bool mbMoreWorkPendingToQueue = true;
        volatile bool mbIsFinished;

        /// <summary>
        /// Set only by the worker once the list is empty and no more work will be queued;
        /// WaitForFinish returns when it sees it.
        /// </summary>
        volatile bool mbUploadsFinished;
        /// <summary>
        /// Counts successfully uploaded requests and is reset to zero by Stop.
        /// </summary>
        volatile int mProgressProcessedRequests;

        UploadToCloud(IUploadToCloud uploadToCloud, int maxNumOfBucketUploadRequests)
        {
            mUploadToCloud = uploadToCloud;

            mUploadThread = new Thread(UploadPending);
            // As a background thread it does not keep the process alive.
            mUploadThread.IsBackground = true;

            // Limits outside 1 to 5000 fall back to 250, so 0 or 6000 become 250 while 100 is
            // kept.
            mMaxNumOfBucketUploadRequests = maxNumOfBucketUploadRequests < 1 ||
                                            maxNumOfBucketUploadRequests > MAX_ALLOWED_BUCKET_REQUESTS
                    ? DEFAULT_MAX_BUCKET_REQUESTS
                    : maxNumOfBucketUploadRequests;
        }

        internal static UploadToCloud StartNew(IUploadToCloud uploadToCloud, int maxNumOfBucketUploadRequests)
        {
            UploadToCloud result = new UploadToCloud(
                    uploadToCloud, maxNumOfBucketUploadRequests);
            result.mUploadThread.Start();
            return result;
        }

        /// <summary>
        /// Sets the finished flag so the worker, Upload and WaitForFinish return at their next
        /// check, then waits up to timeout for the worker. Requests still pending are not uploaded.
        /// </summary>
        internal void Stop(TimeSpan timeout)
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                Monitor.PulseAll(mSyncLock);
            }

            Interlocked.Exchange(ref mProgressProcessedRequests, 0);
            mUploadThread.Join(timeout);
        }

        /// <summary>
        /// Once Stop has run, the request is ignored without notice. When the list is at the limit,
        /// the caller waits once for a pulse, such as the worker taking a batch, and then adds its
        /// request.
        /// </summary>
        internal void Upload(uint orgId, RepId repId, long revId, ulong segment, string filePath)
        {
            UploadRequest request = new UploadRequest(orgId, repId, revId, segment, filePath);

            lock (mSyncLock)
            {
                if (mbIsFinished) return;

                if (mPending.Count >= mMaxNumOfBucketUploadRequests) Monitor.Wait(mSyncLock);

                mPending.Add(request);
                // Wakes the worker if it is waiting on an empty list.
                Monitor.PulseAll(mSyncLock);
            }
        }

        /// <summary>
        /// Tells the worker that no more requests are coming, then blocks until it reports all
        /// uploads done or Stop is called. The pulse the worker sends after taking each batch wakes
        /// this loop to re-check.
        /// </summary>
        internal void WaitForFinish()
        {
            lock (mSyncLock)
            {
                if (mbIsFinished) return;

                mbMoreWorkPendingToQueue = false;

                Monitor.PulseAll(mSyncLock);
            }

            for (; ; )
            {
                lock (mSyncLock)
                {
                    if (mbIsFinished) return;

                    if (mbUploadsFinished) return;

                    Monitor.Wait(mSyncLock);
                }
            }
        }

        internal int GetStatus()
        {
            return mProgressProcessedRequests;
        }

        /// <summary>
        /// Takes the whole pending list under the lock and uploads it outside the lock. It then
        /// deletes the cached files of successful requests and requeues the failures. It ends when
        /// the list is empty and WaitForFinish has cleared mbMoreWorkPendingToQueue, and returns at
        /// once after Stop.
        /// </summary>
        void UploadPending()
        {
            for (; ; )
            {
                List<UploadRequest> requests;

                lock (mSyncLock)
                {
                    if (mbIsFinished) return;

                    if (mPending.Count == 0)
                    {
                        // Failures requeued at the bottom keep the list non-empty, so they are
                        // retried without limit before the loop can end.
                        if (!mbMoreWorkPendingToQueue)
                            break;

                        Monitor.Wait(mSyncLock);
                        continue;
                    }

                    requests = mPending;
                    mPending = new List<UploadRequest>(requests.Count);
                    // Unblocks producers in Upload that are waiting on a full list.
                    Monitor.PulseAll(mSyncLock);
                }

                UploadResult result;

                try
                {
                    mLog.DebugFormat("jetconvert: About to upload block of {0} blobs in parallel.",
                        requests.Count);

                    result = mUploadToCloud.TryUpload(requests);

                    Interlocked.Add(ref mProgressProcessedRequests, result.SuccessRequests.Count);

                    mLog.DebugFormat("jetconvert: Uploaded {0} blobs in parallel. {1} failed",
                        requests.Count, result.FailedRequests.Count);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat(
                        "{0} requests cannot be uploaded, requeueing them. Error:{1}",
                        requests.Count, ex.Message);
                    // An exception from TryUpload counts the whole batch as failed, so every
                    // request in it is requeued.
                    result = new UploadResult(new List<UploadRequest>(),
                    requests);
                }

                DeleteUploadedRequests(result.SuccessRequests);

                lock (mSyncLock)
                {
                    // After Stop, failed requests are not requeued.
                    if (mbIsFinished) return;
                    mPending.AddRange(result.FailedRequests);
                }
            }

            lock (mSyncLock)
            {
                mbUploadsFinished = true;
                Monitor.PulseAll(mSyncLock);
            }
        }

        /// <summary>
        /// A file that cannot be deleted is logged at debug level and skipped, so the remaining
        /// files are still deleted.
        /// </summary>
        static void DeleteUploadedRequests(List<UploadRequest> requests)
        {
            foreach (UploadRequest request in requests)
            {
                try
                {
                    File.Delete(request.CachedFilePath);
                }
                catch (Exception ex)
                {
                    mLog.DebugFormat(
                        "Cached file '{0}' cannot be deleted. Error: {1}",
                        request.CachedFilePath, ex.Message);
                }
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
        const int DEFAULT_MAX_BUCKET_REQUESTS = 250;
        const int MAX_ALLOWED_BUCKET_REQUESTS = 5000;
    }
}
