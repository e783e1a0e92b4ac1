/*
 * Classifies a merge request before any merge work is done and returns a MergeResult holding
 * either a status explaining why no merge proceeds or the common ancestor changeset ids to merge
 * from. Classify dispatches on the merge type given at construction: subtractive cherrypicks take
 * one path, every other type takes the normal path. Both paths ask the CalculateConnections object
 * about connectivity, interval validity and ancestors, stopping at the first check that decides
 * the outcome. The instance keeps one result object and one timing counter, so every call to
 * Classify writes into and returns that same MergeResult.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    public class MergeClassifier
    {
        public MergeClassifier(MergeType mergeType, CalculateConnections calc)
        {
            mMergeType = mergeType;
            mCalc = calc;
        }

        public MergeResult Classify(MergeSource mergeInfo)
        {
            // TickCount is in milliseconds and wraps, but the subtraction below still yields the
            // right elapsed time for spans under about 24 days.
            int begin = Environment.TickCount;

            ClassifyMergeCandidate(mergeInfo);

            mCounter.Log();

            mLog.DebugFormat(
                "ClassifyMergeCandidates {0} ms",
                Environment.TickCount - begin);

            return mMergeResult;
        }

        void ClassifyMergeCandidate(MergeSource mergeInfo)
        {
            int begin = Environment.TickCount;

            // The finally block records the elapsed time even when a classification step throws.
            try
            {
                if (mMergeType == MergeType.CherrypickSubtractive ||
                    mMergeType == MergeType.IntervalCherrypickSubtractive)
                {
                    ClassifySubtractiveMergeCandidate(mergeInfo);
                    return;
                }

                ClassifyNormalMergeCandidate(mergeInfo);
            }
            finally
            {
                mCounter.Add(ref mCounter.ClassifyMergeCandidateTime, begin);
            }
        }

        void ClassifyNormalMergeCandidate(MergeSource mergeSource)
        {
            // A forced merge skips both "already connected" checks so it can run again, but the
            // interval check below still applies to it.
            bool isForced = MergeOptionsChecker.IsForced(mergeSource.mergeOptions);

            // The cheap id comparison runs before the graph query in Connected; either one ends
            // classification as already connected.
            if (!isForced && DstAndSrcAreEqual(mergeSource))
            {
                mMergeResult.ResultStatus = MergeResultStatus.MergeNotNeededAlreadyConnected;
                return;
            }

            if (!isForced && mCalc.Connected(mergeSource))
            {
                mMergeResult.ResultStatus = MergeResultStatus.MergeNotNeededAlreadyConnected;
                return;
            }

            if (MergeOptionsChecker.IsInterval(mergeSource.mergeOptions) &&
                !mCalc.IsValidInterval(mergeSource))
            {
                mMergeResult.ResultStatus = MergeResultStatus.InvalidInterval;
                return;
            }

            List<long> ancestorCsetIds = mCalc.CalculateCommonAncestors(mergeSource);

            // Both null and an empty list end as AncestorNotFound, with an empty array rather than
            // null so callers can read AncestorCsetIds safely.
            if (ancestorCsetIds == null || ancestorCsetIds.Count == 0)
            {
                mMergeResult.ResultStatus = MergeResultStatus.AncestorNotFound;
                mMergeResult.AncestorCsetIds = new long[0];
                return;
            }

            // ResultStatus is not set on success and keeps whatever value a new MergeResult starts
            // with.
            mMergeResult.AncestorCsetIds = ancestorCsetIds.ToArray();
        }

        void ClassifySubtractiveMergeCandidate(MergeSource mergeSource)
        {
            if (MergeOptionsChecker.IsInterval(mergeSource.mergeOptions) &&
                !mCalc.IsValidInterval(mergeSource))
            {
                mMergeResult.ResultStatus = MergeResultStatus.InvalidInterval;
                return;
            }

            bool areEqual = DstAndSrcAreEqual(mergeSource);

            // A changeset can only be subtracted if it is reachable from the destination, so an
            // unconnected pair ends here unless both ids are equal.
            if (!areEqual && !mCalc.Connected(mergeSource))
            {
                mMergeResult.ResultStatus = MergeResultStatus.NotConnected;
                return;
            }

            // Here forcing means subtracting a changeset again even when it has already been
            // subtracted.
            bool allowAlreadySubtracted = MergeOptionsChecker.IsForced(mergeSource.mergeOptions);

            if (!allowAlreadySubtracted && mCalc.IsAlreadySubtracted(mergeSource))
            {
                mMergeResult.ResultStatus = MergeResultStatus.AlreadySubtracted;
                return;
            }

            mMergeResult.AncestorCsetIds = mCalc.CalculateCommonAncestors(
                mergeSource).ToArray();

            // Swaps the source with the first ancestor, for example source 50 with ancestors [40]
            // becomes source 40 with ancestors [50], so the later merge runs with the roles
            // reversed.
            long lastChange = mergeSource.srcCsetId;
            mergeSource.srcCsetId = mMergeResult.AncestorCsetIds[0];
            mMergeResult.AncestorCsetIds[0] = lastChange;
        }

        bool DstAndSrcAreEqual(MergeSource mergeSource)
        {
            // A destination of -1 never counts as equal, so src -1 and dst -1 gives false, while
            // src 7 and dst 7 gives true.
            if(mergeSource.dstCsetId != -1
                && mergeSource.srcCsetId == mergeSource.dstCsetId)
            {
                return true;
            }

            return false;
        }

        class PerfCounters
        {
            internal void Log()
            {
                mLog.DebugFormat(
                    "  ClassifyMergeCandidateTime {0} ms",
                    ClassifyMergeCandidateTime);
            }

            /// <summary>
            /// Accumulates the milliseconds elapsed since ini into val, so repeated calls add up
            /// over one Classify.
            /// </summary>
            internal void Add(ref int val, int ini)
            {
                val += Environment.TickCount - ini;
            }

            internal int ClassifyMergeCandidateTime = 0;
        }

        static readonly ILog mLog = LogManager.GetLogger("FindMerge");

        MergeType mMergeType;
        CalculateConnections mCalc;

        MergeResult mMergeResult = new MergeResult();

        PerfCounters mCounter = new PerfCounters();
    }
}
