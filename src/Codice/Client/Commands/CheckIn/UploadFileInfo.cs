/*
 * Describes one file being uploaded. Its path and size are fixed at construction, while
 * transferred bytes and elapsed time are read under a lock so other threads see consistent values.
 */
using System.IO;

namespace Codice.Client.Commands.CheckIn
{
    public class UploadFileInfo
    {
        public UploadFileInfo(string path, long size)
        {
            mPath = path;
            mSize = size;
        }

        public string Path { get { return mPath; } }
        public long Size { get { return mSize; } }

        public long TransferredSize
        {
            get
            {
                lock (mLock)
                {
                    return mTransferredSize;
                }
            }
        }

        public long Time
        {
            get
            {
                lock (mLock)
                {
                    return mTime;
                }
            }
        }

        protected string mPath;
        protected long mSize;
        /// <summary>
        /// Nothing in this class writes these counters; they are protected so derived classes can,
        /// and the getters read them under mLock.
        /// </summary>
        protected long mTransferredSize = 0;

        protected int mInitTime = 0;
        protected int mTime = 0;

        /// <summary>
        /// Single lock guarding mTransferredSize and mTime.
        /// </summary>
        protected object mLock = new object();
    }
}
