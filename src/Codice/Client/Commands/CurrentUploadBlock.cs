namespace Codice.Client.Commands
{
    public struct CurrentUploadBlock
    {
        public void SetMultiThreadUploadInfo(int numThreads)
        {
            BlockNumber = BLOCK_NUMBER_FOR_MULTITHREAD_UPLOAD;
            FileCount = numThreads;
        }

        /// <summary>
        /// Multithread mode is signalled by overloading BlockNumber with a negative sentinel; in
        /// that mode FileCount carries the thread count, not a file index.
        /// </summary>
        public bool IsMultiThreadUpload()
        {
            return BlockNumber == BLOCK_NUMBER_FOR_MULTITHREAD_UPLOAD;
        }

        /// <summary>
        /// Any non-sentinel block number means a single-threaded upload, so 1 is returned.
        /// </summary>
        public int GetMultiThreadUploadThreads()
        {
            if (BlockNumber != BLOCK_NUMBER_FOR_MULTITHREAD_UPLOAD)
                return 1;

            return FileCount;
        }

        public int UploadedSize; // total uploaded so far
        public int BlockSize; // size of the current block
        public string Path; // path/name of the file being uploaded
        public long FileSize; // size (in bytes) of the file being uploaded
        public int FileCount; // number of the file in the request
        public int BlockNumber; // sent from the 1st to n-th blocks for the same file 

        // to indicate that multithread uploads are being used
        const int BLOCK_NUMBER_FOR_MULTITHREAD_UPLOAD = -5;
    }
}
