/*
 * Keeps process-wide totals of bytes sent and received, updated and read under one lock, and
 * formats them as readable sizes.
 */
namespace Codice.CM.Common.Serialization
{
    public static class TransferStats
    {
        public static void AddSent(long bytes)
        {
            // The lock makes the 64-bit addition atomic even where a long write is not, and keeps
            // concurrent additions from being lost.
            lock (mLock)
            {
                mSentBytes += bytes;
            }
        }

        public static void AddReceived(long bytes)
        {
            lock (mLock)
            {
                mReceivedBytes += bytes;
            }
        }

        public static string GetStats()
        {
            long sent, received;

            // Both totals are copied under one lock so that the pair is read at the same moment.
            lock (mLock)
            {
                sent = mSentBytes;
                received = mReceivedBytes;
            }

            return string.Format("Sent {0}. Received {1}", GetDesc(sent), GetDesc(received));
        }

        public static void GetStats(out long sent, out long received)
        {
            lock (mLock)
            {
                sent = mSentBytes;
                received = mReceivedBytes;
            }
        }

        /// <summary>
        /// Uses binary units. For example, 1536 bytes is below 1048576 and gives 1536 / 1024 =
        /// "1.50 Kb", while 1023 stays "1023 bytes". The f2 format uses the current culture's
        /// decimal separator.
        /// </summary>
        public static string GetDesc(long bytes)
        {
            if (bytes < 1024L)
                return string.Format("{0} bytes", bytes);

            float value = bytes;

            if (bytes < 1048576L)
                return string.Format("{0:f2} Kb", value / 1024f);

            if (bytes < 1073741824L)
                return string.Format("{0:f2} Mb", value / 1024f / 1024f);

            return string.Format("{0:f2} Gb", value / 1024f / 1024f / 1024f);
        }

        static long mSentBytes = 0L;
        static long mReceivedBytes = 0L;
        static object mLock = new object();
    }
}
