/*
 * Byte arrays are pooled by power-of-two size so that repeated large allocations reuse memory.
 * FlexibleBufferPool holds one SizeBufferPool per size from its minimum to its maximum. TakeBuffer
 * rounds a request up to a pool size and takes from that pool, while requests above the maximum,
 * or with no matching pool, get a plain exact-size array. Each SizeBufferPool allocates freely
 * until it has created its configured number of buffers; after that it waits a configured time for
 * a returned buffer before allocating anyway. Returned buffers are tagged with an eight-byte
 * marker in their last bytes so that double returns can be caught.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Utils.Buffers
{
    public class FlexibleBufferPool
    {
        FlexibleBufferPool(int minBufferSize, int maxBufferSize, int numPools)
        {
            mMinBufferSize = minBufferSize;
            mMaxBufferSize = maxBufferSize;
            mPoolsBySize = new Dictionary<int, SizeBufferPool>(numPools);
        }

        public static FlexibleBufferPool Shared
        {
            get
            {
                // Without InitShared, a pool with min and max of 0 is created. Every positive
                // request exceeds that max and gets a fresh array, and ReturnBuffer drops every
                // array it is given.
                if (mShared == null)
                {
                    mLog.Warn("There was no initialized buffer pool - You're working without any buffer pool");
                    mShared = new FlexibleBufferPool(0, 0, 0);
                }

                return mShared;
            }
        }

        public static void InitShared(FlexibleBufferPool bufferPool)
        {
            // Replaces any previous shared pool, including the fallback created by Shared.
            mShared = bufferPool;
            mLog.Info("Initialized shared buffer pool.");
            foreach (string line in bufferPool.GetConfig())
            {
                mLog.Info(line);
            }
        }

        public static FlexibleBufferPool BuildPool(
            int minBufferSize,
            int maxBufferSize,
            Dictionary<int, int> numBuffersBeforeWaitBySize,
            Dictionary<int, int> waitTimeBySize)
        {
            // A minimum below 8 is raised to 8, which also gives every pooled array room for the
            // eight-byte return marker. Larger values are rounded up to a power of two.
            minBufferSize = minBufferSize < MinBufferSizeDefault ? MinBufferSizeDefault : GetBufferSize(minBufferSize);
            maxBufferSize = maxBufferSize < minBufferSize ? minBufferSize : GetBufferSize(maxBufferSize);

            // Counts the doubling steps from min to max, inclusive. For example, min 8 and max
            // 1024 give log2(1024) - log2(8) + 1 = 10 - 3 + 1 = 8 pools, sized 8, 16, ..., 1024.
            int numPools = (int)(Math.Log(maxBufferSize, 2) - Math.Log(minBufferSize, 2)) + 1;

            FlexibleBufferPool result = new FlexibleBufferPool(GetBufferSize(minBufferSize), GetBufferSize(maxBufferSize), numPools);

            int currentSize = minBufferSize;
            for (int i = 0; i < numPools; ++i)
            {
                // A size with no configured value gets -1, which the SizeBufferPool constructor
                // turns into its defaults.
                int waitTime = GetConfigValueForSize(currentSize, waitTimeBySize);
                int numBuffersBeforeWait = GetConfigValueForSize(currentSize, numBuffersBeforeWaitBySize);

                SizeBufferPool sizedPool = new SizeBufferPool(
                    currentSize,
                    waitTime,
                    numBuffersBeforeWait);

                result.mPoolsBySize.Add(currentSize, sizedPool);

                currentSize <<= 1;
            }

            return result;
        }

        public byte[] TakeBufferUsingConfiguredWaitTime(int size)
        {
            return TakeBuffer(size, WAIT_TIME_USE_CONFIGURED);
        }

        public byte[] TakeBuffer(int size, int waitTime)
        {
            // Oversized requests bypass the pool entirely, and ReturnBuffer later ignores such
            // arrays.
            if (size > mMaxBufferSize)
            {
                mLog.InfoFormat(
                    "Required buffer size {0} is too big to use the pool (max pool size {1})",
                    size, mMaxBufferSize);
                return new byte[size];
            }

            // Round up to a "nicer" number, e.g
            //    SIZE      => BUFFER SIZE
            //    0         => MIN
            //    bufferGet => bufferGet
            //    MIN + 1   => MIN + MIN

            int bufferSize = size <= mMinBufferSize ?
                            mMinBufferSize : GetBufferSize(size);

            SizeBufferPool bufferPool;
            // If no pool matches the rounded size, an unpooled exact-size array is returned
            // instead. For example, with min 8, size 5 uses the 8-byte pool and size 100 uses the
            // 128-byte pool.
            if (!TryGetPool(bufferSize, out bufferPool))
            {
                mLog.InfoFormat("Pool for size {0} is not found.", size);
                return new byte[size];
            }

            // WAIT_TIME_USE_CONFIGURED and any value below it select the per-size setting. A value
            // of 0 means never wait, and other values reach Monitor.Wait as milliseconds.
            if (waitTime <= WAIT_TIME_USE_CONFIGURED)
            {
                waitTime = bufferPool.WaitTimeToCreateANewBuffer;
            }

            byte[] result = bufferPool.GetBuffer(waitTime);
            return result;
        }

        public void ReturnBuffer(byte[] buffer)
        {
            // Arrays that cannot have come from a pool, because they are null or longer than the
            // max, are dropped silently.
            if (buffer == null || buffer.Length > mMaxBufferSize)
            {
                return;
            }

            SizeBufferPool bufferPool;
            // Only a length equal to an exact pool size matches, so any array of such a length is
            // accepted into that pool.
            if (!TryGetPool(buffer.Length, out bufferPool))
            {
                return;
            }

            bufferPool.ReturnBuffer(buffer);
        }

        /// <summary>
        /// Uses the same rounding as TakeBuffer, but returns -1 for a size the pool will not serve.
        /// For example, with min 8 and max 1024: 3 gives 8, 100 gives 128 and 2000 gives -1.
        /// </summary>
        public int CalculateBufferSizeForSize(int size)
        {
            if (size > mMaxBufferSize)
                return -1;

            if (size > mMinBufferSize)
                return GetBufferSize(size);

            return mMinBufferSize;
        }

        public List<SizeBufferPool> GetSizeBufferPoolsForTesting()
        {
            lock (mSyncLock)
            {
                return new List<SizeBufferPool>(mPoolsBySize.Values);
            }
        }

        public SizeBufferPool GetSizeBufferPoolForTesting(int size)
        {
            lock (mSyncLock)
            {
                return mPoolsBySize[size];
            }
        }

        public List<string> GetConfig()
        {
            List<SizeBufferPool> pools;
            lock (mSyncLock)
            {
                pools = new List<SizeBufferPool>(mPoolsBySize.Values);
            }

            // The snapshot is taken under the lock and sorted outside it, so formatting does not
            // hold up concurrent TryIncrementMaxBufferSize calls.
            pools.Sort(SizeBufferPoolSizeSorter.Default);

            List<string> result = new List<string>(pools.Count + 5);
            result.Add("BUFFER POOL CONFIG");
            result.Add("Min buffer size: " + SizeConverter.ConvertToSizeString(mMinBufferSize));
            result.Add("Max buffer size: " + SizeConverter.ConvertToSizeString(mMaxBufferSize));
            result.Add(string.Format("{0,-20} {1,-28} {2,-28}",
                "Buffer size", "Num buffers before wait", "wait time"));
            result.Add(string.Format("{0,20} {1,28} {2,28}",
                new string('=', 20), new string('=', 28), new string('=', 28)));

            foreach (SizeBufferPool sizePool in pools)
            {
                result.Add(string.Format("{0,-20} {1,28} {2,28}",
                    SizeConverter.ConvertToSizeString(sizePool.Size),
                    sizePool.MinBuffersBeforeWait,
                    sizePool.WaitTimeToCreateANewBuffer));
            }
            return result;
        }

        public List<string> GetStats()
        {
            List<SizeBufferPool> pools;
            lock (mSyncLock)
            {
                pools = new List<SizeBufferPool>(mPoolsBySize.Values);
            }

            pools.Sort(SizeBufferPoolSizeSorter.Default);

            List<string> result = new List<string>(pools.Count + 4);
            result.Add("BUFFER POOL USAGE");

            result.Add(string.Format("{0,-20} {1,-28} {2,-28} {3,-20}",
                "Buffer size", "Num available buffers", "Num created buffers", "Memory used"));
            result.Add(string.Format("{0,20} {1,28} {2,28} {3,20}",
                new string('=', 20), new string('=', 28), new string('=', 28), new string('=', 20)));

            int totalBuffers = 0;
            int totalAvailableBuffers = 0;
            long totalMemoryUsed = 0;

            foreach (SizeBufferPool sizePool in pools)
            {
                SizeBufferPool.StatusInfo statusInfo = sizePool.GetStatusInfo();
                // Memory counts every buffer the pool has created, whether it is in the queue or
                // lent out. The long cast keeps the product from overflowing int for large sizes.
                long memory = ((long)sizePool.Size) * statusInfo.NumCreatedBuffers;
                result.Add(string.Format("{0,-20} {1,28} {2,28} {3,20}",
                    SizeConverter.ConvertToSizeString(sizePool.Size),
                    statusInfo.NumAvailableBuffers,
                    statusInfo.NumCreatedBuffers,
                    SizeConverter.ConvertToSizeString(memory)));

                totalBuffers += statusInfo.NumCreatedBuffers;
                totalAvailableBuffers += statusInfo.NumAvailableBuffers;
                totalMemoryUsed += memory;
            }

            result.Add(string.Format("{0,-20} {1,28} {2,28} {3,20}",
                "Total", totalAvailableBuffers, totalBuffers, SizeConverter.ConvertToSizeString(totalMemoryUsed)));
            return result;
        }

        public bool TryIncrementMaxBufferSize(int maxBufferSize)
        {
            // The request is rounded up first. For example, 3000 on a pool with max 1024 becomes
            // 4096 and adds pools of 2048 and 4096.
            maxBufferSize = GetBufferSize(maxBufferSize);

            lock (mSyncLock)
            {
                if (maxBufferSize <= mMaxBufferSize)
                {
                    return false;
                }

                SizeBufferPool maxPool;
                // New pools copy the wait time and buffer count of the current largest pool, so
                // that pool must exist.
                if (!mPoolsBySize.TryGetValue(mMaxBufferSize, out maxPool))
                {
                    return false;
                }

                int waitTime = maxPool.WaitTimeToCreateANewBuffer;
                int numBuffersBeforeWait = maxPool.MinBuffersBeforeWait;

                for (int upSize = mMaxBufferSize * 2; upSize <= maxBufferSize; upSize *= 2)
                {
                    if (!mPoolsBySize.ContainsKey(upSize))
                    {
                        mPoolsBySize.Add(upSize, new SizeBufferPool(upSize, waitTime, numBuffersBeforeWait));
                    }
                }

                // Written under mSyncLock but read without it in TakeBuffer and ReturnBuffer,
                // which is why the field is volatile.
                mMaxBufferSize = maxBufferSize;
                return true;
            }
        }

        public bool TryIncrementNumBuffersBeforeWait(int size, int numBuffersBeforeWait)
        {
            SizeBufferPool sizePool;
            lock (mSyncLock)
            {
                // The size must be an exact pool size; it is not rounded here.
                if (!mPoolsBySize.TryGetValue(size, out sizePool))
                {
                    return false;
                }
            }

            // Called outside the lock. SizeBufferPool accepts only a value at least as large as
            // the current one.
            return sizePool.TryIncrementMinBuffersBeforeWait(numBuffersBeforeWait);
        }

        public void FillBuffersWithZerosForTesting()
        {
            lock (mSyncLock)
            {
                foreach (SizeBufferPool sizePool in mPoolsBySize.Values)
                {
                    sizePool.FillBuffersWithZerosForTesting();
                }
            }
        }

        private bool TryGetPool(int size, out SizeBufferPool pool)
        {
            lock (mSyncLock)
            {
                return mPoolsBySize.TryGetValue(size, out pool);
            }
        }

        private static int GetConfigValueForSize(int size, Dictionary<int, int> valuesBySize)
        {
            if (valuesBySize == null || valuesBySize.Count == 0)
            {
                return DefaultNotFound;
            }

            int value;
            // Falls back through halved sizes until a key matches, so a key applies to its own
            // size and to every larger power-of-two size that has no key of its own. For example,
            // with keys {1024: 50}, 4096 checks 4096, then 2048, then 1024 and gets 50. A size of
            // 512 halves down to 0 and returns -1 unless a key 0 exists, which therefore acts as a
            // catch-all.
            while (!valuesBySize.TryGetValue(size, out value))
            {
                if (size <= 0)
                {
                    return DefaultNotFound;
                }
                size >>= 1;
            }

            return value;
        }

        // Rounds up to the next power of two
        private static int GetBufferSize(int size)
        {
            // Decrementing and then OR-ing in the shifted values sets every bit below the highest
            // set bit, and the increment carries into the next power of two. For example, 100
            // becomes 99 (0b1100011), then 127, then 128. An exact power such as 128 maps to
            // itself, and 0 maps to 0.
            size--;
            size |= size >> 1;
            size |= size >> 2;
            size |= size >> 4;
            size |= size >> 8;
            size |= size >> 16;
            size++;
            return size;
        }

        private object mSyncLock = new object();
        /// <summary>
        /// Keyed by exact power-of-two size. New pools are added only by TryIncrementMaxBufferSize,
        /// under mSyncLock.
        /// </summary>
        private Dictionary<int, SizeBufferPool> mPoolsBySize;
        private readonly int mMinBufferSize;
        private volatile int mMaxBufferSize;

        private static volatile FlexibleBufferPool mShared;

        const int DefaultNotFound = -1;
        const int MinBufferSizeDefault = 8;

        /// <summary>
        /// In TakeBuffer, any wait time at or below this value means the pool's configured wait
        /// time is used.
        /// </summary>
        internal const int WAIT_TIME_USE_CONFIGURED = -2;

        static ILog mLog = LogManager.GetLogger("BufferPool");
    }

    public class SizeBufferPoolSizeSorter : IComparer<SizeBufferPool>
    {
        public static SizeBufferPoolSizeSorter Default = new SizeBufferPoolSizeSorter();

        public int Compare(SizeBufferPool x, SizeBufferPool y)
        {
            // Orders pools by ascending size for the GetConfig and GetStats tables.
            return x.Size.CompareTo(y.Size);
        }
    }

    /// <summary>
    /// Auxiliary class for parsing the FlexibleBufferPool settings in the file.
    /// </summary>
    public static class FlexibleBufferPoolConfig
    {
        public static Dictionary<int, int> GetNumBuffersBeforeWaitBySize(
            string numBuffersBeforeWait, string defaultValue)
        {
            Dictionary<int, int> result = new Dictionary<int, int>();
            // Parse default values so any potential error is detected ASAP
            FillValuesBySize("NumBuffersBeforeWait", defaultValue, result);

            if (string.IsNullOrEmpty(numBuffersBeforeWait))
            {
                mLog.Info("NumBuffersBeforeWait is empty. Using default values");
                return result;
            }
            try
            {
                // The setting is applied on top of the defaults in the same dictionary. Sizes it
                // names override the default entries, and the other default sizes remain.
                FillValuesBySize("NumBuffersBeforeWait", numBuffersBeforeWait, result);
                return result;
            }
            catch (Exception e)
            {
                // An exception during parsing is logged, and the entries applied before it are
                // kept.
                mLog.ErrorFormat("NumBuffersBeforeWait '{0}' is not valid. Error:'{0}{1}{2}",
                    e.Message, Environment.NewLine);
                return result;
            }
        }

        public static Dictionary<int, int> GetWaitTimesBySize(
            string waitTime, string defaultValue)
        {
            Dictionary<int, int> result = new Dictionary<int, int>();
            // Parse default values so any potential error is detected ASAP
            FillValuesBySize("WaitTime", defaultValue, result);

            if (string.IsNullOrEmpty(waitTime))
            {
                mLog.Info("WaitTime is empty. Using default");
                return result;
            }
            try
            {
                FillValuesBySize("WaitTime", waitTime, result);
                return result;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("WaitTime '{0}' is not valid. Using default. Error:'{0}{1}{2}",
                    e.Message, Environment.NewLine);
                return result;
            }
        }

        public static void FillValuesBySize(string settingName, 
            string settingValue, Dictionary<int, int> valuesBySize)
        {
            // Entries are separated by ';' and each has the form size=value, where size may end in
            // kb or mb. For example, "64kb=4;1mb=2" yields {65536: 4, 1048576: 2}. Empty entries
            // are skipped.
            string[] parts = settingValue.Split(
                new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length; ++i)
            {
                string[] innerParts = parts[i].Split(
                        new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                int size;
                int value;
                // A malformed entry, such as one with no '=', several '=' parts or a non-numeric
                // value, is logged and ignored without stopping the remaining entries.
                if (innerParts.Length != 2 ||
                    !TryParseSize(innerParts[0], out size) ||
                    !int.TryParse(innerParts[1], out value))
                {
                    mLog.ErrorFormat(
                        "{0} '{1}' is not valid. Ignored", settingName, parts[i]);
                    continue;
                }

                valuesBySize[size] = value;
            }
        }

        static bool TryParseSize(string str, out int value)
        {
            int sizeMultiplier = 1;
            // Suffixes match without regard to case. The number before them must be an integer, so
            // "1.5mb" fails.
            if (str.EndsWith(KB, StringComparison.OrdinalIgnoreCase))
            {
                sizeMultiplier = 1024;
                str = str.Remove(str.Length - KB.Length);
            }

            if (str.EndsWith(MB, StringComparison.OrdinalIgnoreCase))
            {
                sizeMultiplier = 1024 * 1024;
                str = str.Remove(str.Length - MB.Length);
            }

            if (!int.TryParse(str, out value))
            {
                return false;
            }

            value = value * sizeMultiplier;
            return true;
        }

        const string KB = "kb";
        const string MB = "mb";

        static readonly ILog mLog = LogManager.GetLogger("BufferPool");
    }

    /// <summary>
    /// Holds buffers of one fixed size, shared by all threads through mSyncLock. mNumCreatedBuffers
    /// counts every allocation, while mPool holds the buffers currently returned.
    /// </summary>
    public class SizeBufferPool
    {
        public struct StatusInfo
        {
            public int NumCreatedBuffers;
            public int NumAvailableBuffers;
        }

        public SizeBufferPool(int size, int waitTimeToCreateNewBuffer, int minBuffersBeforeWait)
        {
            mSize = size;
            // Negative settings, including the -1 from GetConfigValueForSize, become the defaults
            // of a 10 ms wait and 1 buffer.
            mWaitTimeToCreateNewBuffer = waitTimeToCreateNewBuffer < 0 ?
                DEFAULT_WAIT_TIME : waitTimeToCreateNewBuffer;
            mMinBuffersBeforeWait = minBuffersBeforeWait < 0 ?
                DEFAULT_MIN_BUFFERS_BEFORE_WAIT : minBuffersBeforeWait;
        }

        public int Size
        {
            get { return mSize; }
        }

        public int MinBuffersBeforeWait
        {
            get { return mMinBuffersBeforeWait; }
        }

        public int WaitTimeToCreateANewBuffer
        {
            get { return mWaitTimeToCreateNewBuffer; }
        }

        public void ReturnBuffer(byte[] buffer)
        {
            lock (mSyncLock)
            {
                // The marker bytes could also appear in ordinary data, so a return counts as a
                // double return only if the same array is also in the queue. The linear Contains
                // scan runs only when the marker matches.
                if (IsAlreadyReturned(buffer) && mPool.Contains(buffer))
                {
                    mLog.ErrorFormat("Buffer size {0} is returned twice.", mSize);
                    return;
                }

                MarkAsReturned(buffer);
                mPool.Enqueue(buffer);

                // Wakes one thread that is blocked in GetBuffer's Monitor.Wait.
                System.Threading.Monitor.Pulse(mSyncLock);
            }
        }

        public byte[] GetBuffer(int waitTime)
        {
            lock (mSyncLock)
            {
                if (mPool.Count > 0)
                {
                    // Removing the marker keeps it out of the caller's data and stops a later
                    // legitimate return from looking like a duplicate.
                    return CleanMark(mPool.Dequeue());
                }

                // Below the configured count, or when the caller will not wait, a new array is
                // allocated at once. For example, with the default count of 1, the first request
                // allocates and a second request with no buffer available waits up to the wait
                // time.
                if (mNumCreatedBuffers < mMinBuffersBeforeWait || waitTime == 0)
                {
                    mNumCreatedBuffers++;
                    return new byte[mSize];
                }

                // Monitor.Wait releases the lock while it waits, so ReturnBuffer can enqueue in
                // the meantime. It returns false on timeout.
                bool bGotSignal = System.Threading.Monitor.Wait(mSyncLock, waitTime);

                // Even after a signal, another thread may have taken the buffer first, so the
                // queue is checked again. If it is empty, a new array is allocated instead of
                // waiting again.
                if (bGotSignal && mPool.Count > 0)
                {
                    return CleanMark(mPool.Dequeue());
                }

                mNumCreatedBuffers++;
                return new byte[mSize];
            }
        }

        public StatusInfo GetStatusInfo()
        {
            lock (mSyncLock)
            {
                return new StatusInfo()
                {
                    NumCreatedBuffers = mNumCreatedBuffers,
                    NumAvailableBuffers = mPool.Count,
                };
            }
        }

        public static void MarkAsReturnerForTesting(byte[] buffer)
        {
            MarkAsReturned(buffer);
        }

        public bool TryIncrementMinBuffersBeforeWait(int numBuffersBeforeWait)
        {
            // Only raises the count. The field is written without the lock and relies on volatile
            // for GetBuffer to see the new value.
            if (numBuffersBeforeWait < mMinBuffersBeforeWait)
            {
                return false;
            }

            mMinBuffersBeforeWait = numBuffersBeforeWait;
            return true;
        }

        internal void FillBuffersWithZerosForTesting()
        {
            lock (mSyncLock)
            {
                foreach (byte[] buffer in mPool)
                {
                    Array.Clear(buffer, 0, buffer.Length);
                }
            }
        }

        /// <summary>
        /// Compares the last eight bytes with the marker that MarkAsReturned writes. An array
        /// shorter than eight bytes would throw IndexOutOfRangeException here, which the 8-byte
        /// minimum set in BuildPool prevents for pooled sizes.
        /// </summary>
        static bool IsAlreadyReturned(byte[] buffer)
        {
            return
                buffer[buffer.Length - 1] == BITE_0xFF &&
                buffer[buffer.Length - 2] == BITE_0xFA &&
                buffer[buffer.Length - 3] == BITE_0xC8 &&
                buffer[buffer.Length - 4] == BITE_0x96 &&
                buffer[buffer.Length - 5] == BITE_0x64 &&
                buffer[buffer.Length - 6] == BITE_0x32 &&
                buffer[buffer.Length - 7] == BITE_0x01 &&
                buffer[buffer.Length - 8] == BITE_0xFF;
        }

        static void MarkAsReturned(byte[] buffer)
        {
            buffer[buffer.Length - 1] = BITE_0xFF;
            buffer[buffer.Length - 2] = BITE_0xFA;
            buffer[buffer.Length - 3] = BITE_0xC8;
            buffer[buffer.Length - 4] = BITE_0x96;
            buffer[buffer.Length - 5] = BITE_0x64;
            buffer[buffer.Length - 6] = BITE_0x32;
            buffer[buffer.Length - 7] = BITE_0x01;
            buffer[buffer.Length - 8] = BITE_0xFF;
        }

        static byte[] CleanMark(byte[] buffer)
        {
            buffer[buffer.Length - 1] = 0x00;
            buffer[buffer.Length - 2] = 0x00;
            buffer[buffer.Length - 3] = 0x00;
            buffer[buffer.Length - 4] = 0x00;
            buffer[buffer.Length - 5] = 0x00;
            buffer[buffer.Length - 6] = 0x00;
            buffer[buffer.Length - 7] = 0x00;
            buffer[buffer.Length - 8] = 0x00;
            return buffer;
        }

        /// <summary>
        /// Read and written only under mSyncLock.
        /// </summary>
        int mNumCreatedBuffers;

        readonly int mSize;
        readonly int mWaitTimeToCreateNewBuffer;
        // We want to prevent having a huge number of buffers waiting in the queue
        // when they are not needed.
        volatile int mMinBuffersBeforeWait;

        object mSyncLock = new object();
        Queue<byte[]> mPool = new Queue<byte[]>();

        const byte BITE_0xFF = 0xFF;
        const byte BITE_0xFA = 0xFA;
        const byte BITE_0xC8 = 0xC8;
        const byte BITE_0x96 = 0x96;
        const byte BITE_0x64 = 0x64;
        const byte BITE_0x32 = 0x32;
        const byte BITE_0x01 = 0x01;

        public const int DEFAULT_WAIT_TIME = 10;
        public const int DEFAULT_MIN_BUFFERS_BEFORE_WAIT = 1;

        static readonly ILog mLog = LogManager.GetLogger("BufferPool");
    }
}
