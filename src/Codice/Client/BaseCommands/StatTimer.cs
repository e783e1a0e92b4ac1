/*
 * Collects process-wide timing and amount statistics in static tables keyed by enum values. A
 * caller takes a start value with GetTime, runs the measured step, and passes the start to
 * UpdateTimer. UpdateTimer adds the elapsed milliseconds to that timer and counts one hit, while
 * AddAmount accumulates sizes or counts. The tables are filled lazily with zeros for every enum
 * value on first use, and Disable stops recording without clearing totals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class StatTimer
    {
        /// <summary>
        /// Amounts are long sums, unlike timers, which hold int milliseconds.
        /// </summary>
        public enum KnownAmounts
        {
            NumRevisions,
            DownloadedDataSize,
        }

        public enum KnownTimers
        {
            timerSolveSelector,

            //
            // scratch statistics
            //
            timerGetWkContent,
            timerUpdWkInfo,
            timerDownload,
            timerGetObjectData,
            timerGetObjectsData,
            timerWrite,
            timerGetContentForPath,

            //
            // update w/merge statistics
            //
            timerRenames,
            timerMoves,
            timerSetRevisionData,
            timerObtainLocalCO,
            timerDeleteWkRev,
            timerUpdateWkContent,

            //
            // undo statistics
            //
            timerCheckDirectoryOnDisk,
            timerNotifyUpdated,
            timerGetWkRevForItem,
            timerSetItemAsDeleted,
            timerGetItemHandler,
            timerFileExists,
            timerDirectoryExists,
            timerBigFile,
            timerSmallFile,
            timerGenMessages,
            timerAdjustFile,
            timerCreateWriteFileStream,

            //
            // uncompression statistics
            //
            timerUncompressSmall,
            timerUncompressBig,
            timerWriteBig,
            timerWriteSmall,
            timerReadFile,

            //
            // Compress
            //
            timerCompress,
            timerGetCompressType,

            //
            // Differences
            //
            timerDifferences,
            timerMapping,
            timerNewEntries,
            timerOriginalEntries,
            timerTerminalEntries,
            timerObtainAncestors,
            timerReadFiles,
            timerGetFsNodes,

            timerCalcHash,

            timerSetNonReadOnly,
            timerSetReadOnly,

            timerCheckChanged,
            timerChangedCalcHash,

            timerCheckChanges,
            timerPreservedFile,
            timerPreservedCalcHash,

            timerSetItemFSProtection,
            timerTimeStamp,

            //
            // Update
            //
            timerUpdateProcess,
            timerUpdateContent,
            timerUpdateFile,
            timerUpdateDir,
            timerFinalUpdActions,
            timerSaveWk,

            //
            // Status
            //
            timerProcessChange,
            timerGetChangeTypes,
            timerNeedToProcessChildren,
            timerGetIgnoredTypes,
            timerGetCloakedTypes,
            timerGetHiddenTypes,
            timerGetMountPoint,
            timerIsBinaryPath,
            timerIsBinaryTypePredictor
        }

        /// <summary>
        /// Boxed int totals and hit counts per KnownTimers value, both guarded by mTimers.SyncRoot
        /// during updates.
        /// </summary>
        static Hashtable mTimers = new Hashtable();
        static Hashtable mCounters = new Hashtable();
        static Dictionary<KnownAmounts, long> mAmounts = new Dictionary<KnownAmounts, long>();
        static bool mbInitialized = false;
        static bool mbEnabled = true;
        static object mInitializeLock = new object();

        /// <summary>
        /// Repeat calls are harmless under mInitializeLock. Updaters, getters and Reset call it
        /// first, so reads before any update return zero instead of failing on a missing key, and a
        /// new enum member gets its zero entry automatically.
        /// </summary>
        static void Initialize()
        {
            lock (mInitializeLock)
            {
                if (mbInitialized)
                    return;

                // Set all to zero at the beginning
                foreach (KnownTimers knowTimer in Enum.GetValues(typeof(KnownTimers)))
                {
                    mTimers.Add(knowTimer, 0);
                    mCounters.Add(knowTimer, 0);
                }

                foreach (KnownAmounts knowAmount in Enum.GetValues(typeof(KnownAmounts)))
                {
                    mAmounts.Add(knowAmount, 0);
                }

                mbInitialized = true;
            }
        }

        /// <summary>
        /// Returns milliseconds from Environment.TickCount, or 0 when recording is off.
        /// </summary>
        public static int GetTime()
        {
            if (!mbEnabled)
                return 0;

            return Environment.TickCount;
        }

        public static int GetElapsedTime(int initialTicks)
        {
            if (!mbEnabled)
                return 0;

            // Int subtraction keeps the elapsed value right across TickCount wrapping, since C#
            // arithmetic is unchecked by default.
            return Environment.TickCount - initialTicks;
        }

        public static void UpdateTimer(KnownTimers timer, int ticks)
        {
            if (!mbEnabled)
                return;

            Initialize();

            lock (mTimers.SyncRoot)
            {
                // Example: a start of 1000 and a current tick of 1250 add 250 ms to the timer and
                // 1 to its hit count.
                mTimers[timer] = (int)(mTimers[timer]) + (GetTime() - ticks);
                mCounters[timer] = (int)(mCounters[timer]) + 1;
            }
        }

        public static void AddAmount(KnownAmounts amount, long amountValue)
        {
            if (!mbEnabled)
                return;

            Initialize();

            lock (mAmounts)
            {
                // The read-modify-write must stay inside the lock so that concurrent additions are
                // not lost.
                mAmounts[amount] = mAmounts[amount] + amountValue;
            }
        }


        /// <summary>
        /// Getters ignore the enabled flag and return the totals gathered so far.
        /// </summary>
        public static int GetTimer(KnownTimers timer)
        {
            Initialize();

            return (int)(mTimers[timer]);
        }

        public static int GetHitCount(KnownTimers timer)
        {
            Initialize();

            return (int)(mCounters[timer]);
        }

        public static long GetAmount(KnownAmounts amount)
        {
            Initialize();

            return mAmounts[amount];
        }

        /// <summary>
        /// Zeroes every timer, hit count and amount while keeping the keys, so later lookups still
        /// find them.
        /// </summary>
        public static void Reset()
        {
            Initialize();

            foreach (KnownTimers knowTimer in Enum.GetValues(typeof(KnownTimers)))
            {
                mTimers[knowTimer] = 0;
                mCounters[knowTimer] = 0;
            }

            foreach (KnownAmounts knowAmount in Enum.GetValues(typeof(KnownAmounts)))
            {
                mAmounts[knowAmount] = 0;
            }
        }

        public static void Enable()
        {
            mbEnabled = true;
        }

        /// <summary>
        /// Stops UpdateTimer and AddAmount from recording and makes GetTime and GetElapsedTime
        /// return 0.
        /// </summary>
        public static void Disable()
        {
            mbEnabled = false;
        }
    }
}
