namespace Codice.Utils
{
    /// <summary>
    /// Counts revisions as small (up to 4 MB, the size that data transfers pack together) or
    /// big, and adds up their sizes.
    /// </summary>
    public class RevisionsBySize
    {
        public int SmallRevsCount { get { return mSmallRevsCount; } }

        public int BigRevsCount { get { return mBigRevsCount; } }

        public int TotalRevsCount { get { return mSmallRevsCount + mBigRevsCount; } }

        public long TotalSize { get { return mTotalSize; } }

        public void TrackFile(long size)
        {
            if (size > SMALL_REV_MAX_SIZE)
                mBigRevsCount++;
            else
                mSmallRevsCount++;

            mTotalSize += size;
        }

        const long SMALL_REV_MAX_SIZE = 4 * 1024 * 1024;

        int mSmallRevsCount;
        int mBigRevsCount;
        long mTotalSize;
    }
}
