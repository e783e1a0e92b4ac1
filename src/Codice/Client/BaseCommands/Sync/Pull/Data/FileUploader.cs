/*
 * Uploads the file data of new git checkin entries to a repository through a three-stage pipeline
 * on thread-pool threads. Readers turn each entry into object data for the compress queue,
 * compressors compress it and pass it on, and one storer groups it into blocks that are saved in a
 * transaction. The stages share the size limit, the first-error holder and three queues, and each
 * stage drains its queue until a null item ends it. Callers must start the threads, enqueue, wait
 * and then check for errors in that order, as the static UploadData does.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.GitRepo.Data;
using Codice.GitRepo.Data.Upload;

using Codice.CM.Common;
using Codice.CM.Data;

using Codice.Client.BaseCommands.Sync.Pull.Trees;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    internal class FileUploader
    {
        /// <summary>
        /// Runs one whole upload synchronously with one reader, one compressor and a 50 MB limit;
        /// an error from any worker is rethrown here after all threads have stopped.
        /// </summary>
        static internal void UploadData(
            RepositoryInfo repInfo,
            IList<GitPullerNewDataCheckinData> newData)
        {
            FileUploader uploader = new FileUploader(
                repInfo.Id, 50 * 1024 * 1024);

            uploader.InitializeThreads(1, 1);

            uploader.UploadData(newData);

            uploader.WaitForUploadFinish();

            uploader.CheckForError();
        }

        FileUploader(RepId repId, int maxUploadingSize)
        {
            mRepId = repId;

            // Values below 8 MB are raised to 8 MB; the 50 MB that UploadData passes (52,428,800
            // bytes) stays as given.
            if (maxUploadingSize < MIN_UPLOADING_SIZE)
                maxUploadingSize = MIN_UPLOADING_SIZE;

            mSizeLimit = new UploadingSizeLimit(maxUploadingSize);
        }

        /// <summary>
        /// Counts below one become one, and each barrier is sized to its thread count so
        /// WaitForUploadFinish can tell when a stage is done. Exactly one storer runs, so block
        /// grouping happens on a single thread.
        /// </summary>
        void InitializeThreads(int numReaders, int numCompressors)
        {
            if (numReaders < 1)
                numReaders = 1;

            if (numCompressors < 1)
                numCompressors = 1;

            mReadersBarrier = new RunningThreadsBarrier(numReaders);
            for (int i = 0; i < numReaders; i++)
                ThreadPool.QueueUserWorkItem(ReaderThread);

            mCompressorsBarrier = new RunningThreadsBarrier(numCompressors);
            for (int i = 0; i < numCompressors; i++)
                ThreadPool.QueueUserWorkItem(CompressorThread);

            mStorerThreadsBarrier = new RunningThreadsBarrier(1);
            ThreadPool.QueueUserWorkItem(StorerThread);
        }

        /// <summary>
        /// Only enqueues; the threads started earlier pick up entries while this loop runs.
        /// </summary>
        void UploadData(IList<GitPullerNewDataCheckinData> newData)
        {
            foreach (GitPullerNewDataCheckinData newDataCheckinData in newData)
            {
                mPendingToRead.Enqueue(newDataCheckinData);
            }
        }

        void WaitForUploadFinish()
        {
            // Stages are finished in pipeline order, and a queue is marked finished only after
            // every producer feeding it has stopped, so its consumers do not end while items may
            // still arrive.
            mPendingToRead.SetFinished();
            mReadersBarrier.WaitForThreadsFinish();

            mPendingToCompress.SetFinished();
            mCompressorsBarrier.WaitForThreadsFinish();

            mPendingToStore.SetFinished();
            mStorerThreadsBarrier.WaitForThreadsFinish();
        }

        void CheckForError()
        {
            // Holds only the first exception recorded by HandleError; later ones are dropped.
            Exception ex = mError.GetException();

            if (ex == null)
                return;

            throw ex;
        }

        void ReaderThread(object state)
        {
            mThreadInitializer.InitThread();

            try
            {
                for (; ; )
                {
                    GitPullerNewDataCheckinData data =
                        mPendingToRead.Dequeue();

                    // A null from the queue ends this reader.
                    if (data == null)
                        return;

                    // The compress queue is handed to Reader.ReadData, which is the only place in
                    // this class that fills it.
                    Reader.ReadData(data, mPendingToCompress, mSizeLimit);
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            finally
            {
                // Runs in finally so the barrier counts this thread even after an error;
                // WaitForUploadFinish relies on that count.
                mReadersBarrier.AddFinishedThread();
                mThreadInitializer.CleanThread();
            }
        }

        void CompressorThread(object state)
        {
            mThreadInitializer.InitThread();

            try
            {
                for (; ; )
                {
                    ObjectData data =
                        mPendingToCompress.Dequeue();

                    if (data == null)
                        return;

                    Compressor.Compress(data, mSizeLimit);

                    mPendingToStore.Enqueue(data);
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            finally
            {
                mCompressorsBarrier.AddFinishedThread();
                mThreadInitializer.CleanThread();
            }
        }

        void StorerThread(object state)
        {
            mThreadInitializer.InitThread();

            try
            {
                int currentSize = 0;
                List<ObjectData> currentData = new List<ObjectData>();

                for (; ; )
                {
                    ObjectData data =
                        mPendingToStore.Dequeue();

                    // When the queue ends, the last partial block is saved.
                    if (data == null)
                    {
                        DataStorer.SaveFilesData(
                            mRepId, currentData);
                        return;
                    }

                    // Blocks are capped at 4 MB. With 3 MB collected and a 2 MB object arriving, 5
                    // MB exceeds 4,194,304, so the 3 MB block is saved and the 2 MB object starts
                    // the next one.
                    if (data.DataLen + currentSize > STORE_BLOCK_SIZE)
                    {
                        DataStorer.SaveFilesData(
                            mRepId, currentData);

                        // The saved bytes are given back to the shared size limit.
                        mSizeLimit.RemoveSize(currentSize);

                        currentSize = 0;
                        currentData.Clear();
                    }

                    currentData.Add(data);
                    currentSize += data.DataLen;
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            finally
            {
                mStorerThreadsBarrier.AddFinishedThread();
                mThreadInitializer.CleanThread();
            }
        }

        /// <summary>
        /// Keeps the first exception, cancels all three queues and disables the size limit, so
        /// every stage stops instead of taking more work.
        /// </summary>
        void HandleError(Exception ex)
        {
            mError.SetFirstException(ex);

            mPendingToRead.Cancel();
            mPendingToCompress.Cancel();
            mPendingToStore.Cancel();

            mSizeLimit.Disable();
        }

        static class DataStorer
        {
            internal static void SaveFilesData(RepId repId, List<ObjectData> data)
            {
                // Id reservation and the blob save run inside one transacted call.
                ExecuteTransactedCall.Execute(() =>
                {
                    DoSaveFilesData(repId, data);
                    return 0;
                });
            }

            static void DoSaveFilesData(RepId repId, List<ObjectData> data)
            {
                // Reserves one object id per item and assigns the ids in list order: with three
                // items, data[0] gets ids[0] and data[2] gets ids[2].
                List<long> ids = DataQueryFactory.Get().
                    GetNextRepositoryObjectIds(repId, data.Count);

                for (int i = 0; i < data.Count; i++)
                    data[i].ObjId = ids[i];

                DataStoreFactory.GetBlobStore().SaveFilesData(repId, data);
            }
        }

        RunningThreadsBarrier mReadersBarrier;
        RunningThreadsBarrier mCompressorsBarrier;
        RunningThreadsBarrier mStorerThreadsBarrier;

        UploaderQueue<GitPullerNewDataCheckinData> mPendingToRead =
            new UploaderQueue<GitPullerNewDataCheckinData>();
        UploaderQueue<ObjectData> mPendingToCompress =
            new UploaderQueue<ObjectData>();
        UploaderQueue<ObjectData> mPendingToStore =
            new UploaderQueue<ObjectData>();

        ThreadSafeException mError = new ThreadSafeException();
        ThreadInitializer mThreadInitializer = new ThreadInitializer();

        UploadingSizeLimit mSizeLimit;
        RepId mRepId;

        const int STORE_BLOCK_SIZE = 4 * 1024 * 1024;

        const int MIN_UPLOADING_SIZE = 8 * 1024 * 1024;
    }
}
