/*
 * Runs a CmCommand as a reader at construction and wraps the resulting IDataReader with timing. It
 * keeps the ExecuteReader duration and the summed time of every Read call, and Close writes either
 * one to the UpdatePerf log when it passes 100 ms. Read also refreshes the command's transaction
 * usage and bumps a process-wide read counter. Callers can park helper objects in Indexers slots,
 * and GetIntId reads id columns as 32- or 64-bit values.
 */
using System;
using System.Data;

using Codice.LogWrapper;

namespace Codice.CM.Data
{
    /// <summary>
    /// Cache manager for IDataReader.
    /// </summary>
    public class CmDataReader
    {
        int mCounter;
        IDataReader mReader;

        internal CmCommand Command = null;
        internal CmConnection CmConnection = null;

        DataConnection mDataConn;
        public DataConnection DataConnection
        {
            get
            {
                return mDataConn;
            }
        }

        int mExecuteReaderTime;
        /// <summary>
        /// Set by the field initializer, which runs just before the constructor body, so the
        /// difference taken right after ExecuteReader is roughly that call's duration.
        /// </summary>
        int mUpdTime = Environment.TickCount;

        internal CmDataReader(CmConnection conn, CmCommand cmd, DataConnection dataConn)
        {
            CmConnection = conn;
            Command = cmd;
            mReader = Command.ExecuteReader();
            mExecuteReaderTime = Environment.TickCount - mUpdTime;
            mDataConn = dataConn;
        }

        public bool Read()
        {
            int start = Environment.TickCount;

            try
            {
                Command.UsageUpdater.UpdateTransactionUsage();

                mReads++;

                return mReader.Read();
            }
            finally
            {
                // Inside finally so the elapsed time is counted even when Read throws.
                mCounter += Environment.TickCount - start;
            }
        }

        internal void Close()
        {
            // A second Close does nothing because the reader is set to null at the end of the
            // first.
            if (mReader == null)
                return;

            if (mExecuteReaderTime > 100)
                logPerf.InfoFormat("\t\tCmDataReader- Execute {1} ms. [{0}]",
                    Command != null ? Command.GetCommandTextForLogging() : string.Empty,
                    mExecuteReaderTime);

            if (mCounter > 100)
                logPerf.InfoFormat("\t\tCmDataReader- Read {1} ms [{0}]",
                    Command != null ? Command.GetCommandTextForLogging() : string.Empty,
                    mCounter);

            mReader.Close();
            mReader.Dispose();
            mReader = null;
        }

        /// <summary>
        /// The underlying data reader
        /// </summary>
        public IDataReader Reader
        {
            get
            {
                return mReader;
            }
        }

        public enum Indexers
        {
            revInfo = 0,
        }

        internal void SetIndexer(Indexers index, object indexer)
        {
            // The array is created on first use with one slot per Indexers value; GetIndexer
            // returns null for every slot until something has been set.
            if (mIndexers == null)
            {
                Array values = Enum.GetValues(typeof(Indexers));
                mIndexers = new object[values.Length];

                foreach (Indexers iter in values)
                {
                    mIndexers[(int)iter] = null;
                }
            }
            mIndexers[(int)index] = indexer;
        }

        internal object GetIndexer(Indexers index)
        {
            if (mIndexers == null)
                return null;

            return mIndexers[(int)index];
        }

        object[] mIndexers = null;

        internal long GetIntId(int i)
        {
            // The field type is probed once, from whichever column index the first call passes,
            // and every later call reuses that decision for any column. For example, if column 0
            // is Int64, all later calls use GetInt64.
            if (!mbInitializedIdType)
                InitializeIdType(i);

            if (mbIsId64)
                return mReader.GetInt64(i);

            return (long)mReader.GetInt32(i);
        }

        void InitializeIdType(int i)
        {
            mbInitializedIdType = true;

            Type iType = mReader.GetFieldType(i);

            if (iType == typeof(Int64))
            {
                mbIsId64 = true;
                return;
            }

            mbIsId64 = false;
        }

        bool mbInitializedIdType = false;
        bool mbIsId64 = false;

        public static int mReads = 0;
        static readonly ILog logPerf = LogManager.GetLogger("UpdatePerf");
    }
}
