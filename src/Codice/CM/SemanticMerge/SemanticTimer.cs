/*
 * Keeps one shared set of named stopwatches that add up time and call counts for the stages of a
 * semantic diff or merge, and writes them to the log as an indented report. Timing happens only
 * while info logging is enabled; otherwise StartTimer and StopTimer return at once. Each Type gets
 * one TimerData, created on first use under a lock, and repeated start and stop pairs add to the
 * same stopwatch. The report lists types in enum order with a tab depth per type and sums the
 * second and third levels, while the text box timer is reported on its own.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System;

using Codice.LogWrapper;
using System.Linq;
using System.Text;

namespace Codice.CM.SemanticMerge
{
    public class SemanticTimer
    {
        /// <summary>
        /// Accumulated time for one Type; Count is the number of StopTimer calls.
        /// </summary>
        internal class TimerData
        {
            internal int Count = 0;
            internal Stopwatch Time = new Stopwatch();
        }

        public enum Type
        {
            BuildMergeSource,
            External_ParserRunnerInitialization,
            External_ObtainDescriptor,
            RoslynCS_BuildSyntaxTrees,
            RoslynVB_BuildSyntaxTrees,
            NRefactoryCS_BuildSyntaxTrees,
            CParserC_BuildSyntaxTrees,
            External_BuildPlasticTrees,
            RoslynCS_BuildPlasticTrees,
            RoslynVB_BuildPlasticTrees,
            NRefactoryCS_BuildPlasticTrees,
            JDT_BuildPlasticTrees,
            CDT_BuildPlasticTrees,
            PHPParser_BuildPlasticTrees,
            LoadWindowSettings,
            SaveWindowSettings,
            SemanticWindowInitialization,
            RearrangeViewInitialization,
            ControllerInitialization,
            InitializeVariables,
            BuildSrcDiffs,
            MergeTree_GetSrcDiffs,
            BuildDstDiffs,
            MergeTree_GetDstDiffs,
            CalculateMerge,
            MergeTree_FindMerge,
            MergeTree_FixPositions,
            DiffTree_IdDiffNodes,
            DiffTree_TextDiffNodes,
            TextDiffNode_ManualMatches,
            TextDiffNode_FindEqualNodes,
            TextDiffNode_FindOnlyRenamedNodes,
            TextDiffNode_FindModifiedNodes,
            TextDiffNode_FindRenamedNodes,
            DiffTree_FindMovesOutOfScope,
            DiffTree_FindBestSameNameNodes,
            DiffNode_FindPositionMoves,
            BestMatchingSearcher_GetBestMatchingNode,
            NodeModificationMeasurer_CountWords,
            BuildResultTree,
            RoslynFormatter_CreateCustomWorkspace,
            TextComparer_CompareIgnoreFormat,
            RepaintAll,
            TextboxInitialization
        };

        /// <summary>
        /// Lazily creates the single shared instance on first call.
        /// </summary>
        public static SemanticTimer Get()
        {
            if (mInstance == null)
                mInstance = new SemanticTimer();

            return mInstance;
        }

        /// <summary>
        /// Start and stop for one Type must be paired; a start while the stopwatch is already
        /// running leaves it running.
        /// </summary>
        public void StartTimer(Type timer)
        {
            if (!mLog.IsInfoEnabled())
                return;

            TimerData data = GetTimer(timer);

            data.Time.Start();
        }

        public void StopTimer(Type timer)
        {
            if (!mLog.IsInfoEnabled())
                return;

            TimerData data = GetTimer(timer);
            // Count rises on every stop, so a StopTimer on a timer that was never started still
            // adds one with no time.
            data.Count++;
            data.Time.Stop();
        }

        public void PrintStats()
        {
            mLog.InfoFormat(GetStats());
        }

        public void PrintTextboxStats()
        {
            mLog.InfoFormat(GetTextboxStats());
        }

        /// <summary>
        /// Creates the entry on first use; the lock guards the dictionary against concurrent
        /// callers.
        /// </summary>
        TimerData GetTimer(Type timer)
        {
            lock (mLock)
            {
                TimerData data;
                if (!mValues.TryGetValue(timer, out data))
                {
                    data = new TimerData();
                    mValues[timer] = data;
                }

                return data;
            }
        }

        /// <summary>
        /// Unlike GetTimer, never creates an entry, so the report leaves out types that were never
        /// timed.
        /// </summary>
        bool TryGetTimer(Type timer, out TimerData data)
        {
            lock (mLock)
            {
                return mValues.TryGetValue(timer, out data);
            }
        }

        /// <summary>
        /// Each line reads as indentation, name, total milliseconds and call count; for example,
        /// two measurements of BuildSrcDiffs totalling 120 ms give "\t\tBuildSrcDiffs: 120ms (2)".
        /// </summary>
        string GetStats()
        {
            StringBuilder buffer = new StringBuilder();

            TimerData data;
            long sum2 = 0;
            long sum3 = 0;

            foreach(Type t in GetStatsTypes())
            {
                if (!TryGetTimer(t, out data))
                    continue;

                buffer.AppendLine();
                string indentation = GetIndentation(t);

                // Only second- and third-level times go into the sums; first-level and top-level
                // entries are left out.
                if (indentation == TWO_TABS)
                    sum2 += data.Time.ElapsedMilliseconds;

                if (indentation == THREE_TABS)
                    sum3 += data.Time.ElapsedMilliseconds;

                buffer.AppendFormat(
                    "{0}{1}: {2}ms ({3})",
                    indentation, t.ToString(), data.Time.ElapsedMilliseconds,data.Count);
            }

            buffer.AppendFormat(TWO_TABS + " SUM2: {0}ms", sum2);
            buffer.AppendFormat(TWO_TABS + " SUM3: {0}ms", sum3);
            buffer.AppendLine();

            return buffer.ToString();
        }

        string GetTextboxStats()
        {
            TimerData data;
            Type timer = Type.TextboxInitialization;
            if (!TryGetTimer(timer, out data))
                return string.Empty;

            return string.Format("{0}: {1}ms ({2})",
                timer.ToString(), data.Time.ElapsedMilliseconds, data.Count);
        }

        /// <summary>
        /// Enum order sets the line order; TextboxInitialization is removed because GetTextboxStats
        /// reports it.
        /// </summary>
        List<Type> GetStatsTypes()
        {
            List<Type> result = new List<Type>((Type[])Enum.GetValues(typeof(Type)));
            result.Remove(Type.TextboxInitialization);

            return result;
        }

        /// <summary>
        /// Top-level stages get no indentation.
        /// </summary>
        string GetIndentation(Type type)
        {
            if (IsSubLevelOne(type))
                return ONE_TAB;

            if (IsSubLevelTwo(type))
                return TWO_TABS;

            if (IsSubLevelThree(type))
                return THREE_TABS;

            return string.Empty;
        }

        bool IsSubLevelOne(Type type) {

            switch (type)
            {
                case Type.External_ParserRunnerInitialization:
                case Type.External_ObtainDescriptor:
                case Type.RoslynCS_BuildSyntaxTrees:
                case Type.RoslynVB_BuildSyntaxTrees:
                case Type.NRefactoryCS_BuildSyntaxTrees:
                case Type.CParserC_BuildSyntaxTrees:
                case Type.External_BuildPlasticTrees:
                case Type.JDT_BuildPlasticTrees:
                case Type.RearrangeViewInitialization:
                case Type.ControllerInitialization:
                    return true;

                default:
                    return false;
            }
        }

        bool IsSubLevelTwo(Type type) {

            switch (type)
            {
                case Type.RoslynCS_BuildPlasticTrees:
                case Type.RoslynVB_BuildPlasticTrees:
                case Type.NRefactoryCS_BuildPlasticTrees:
                case Type.InitializeVariables:
                case Type.BuildSrcDiffs:
                case Type.BuildDstDiffs:
                case Type.CalculateMerge:
                case Type.BuildResultTree:
                case Type.RoslynFormatter_CreateCustomWorkspace:
                case Type.TextComparer_CompareIgnoreFormat:
                case Type.RepaintAll:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Anything not listed as top level or at levels one and two is third level, so
        /// PHPParser_BuildPlasticTrees and CDT_BuildPlasticTrees get three tabs, as would any new
        /// Type added without a case.
        /// </summary>
        bool IsSubLevelThree(Type type)
        {
            if (type == Type.BuildMergeSource ||
                type == Type.LoadWindowSettings ||
                type == Type.SaveWindowSettings ||
                type == Type.SemanticWindowInitialization)
                return false;

            if (IsSubLevelOne(type))
                return false;

            if (IsSubLevelTwo(type))
                return false;

            return true;
        }

        const string ONE_TAB = "\t";
        const string TWO_TABS = "\t\t";
        const string THREE_TABS = "\t\t\t";

        object mLock = new object();
        Dictionary<Type, TimerData> mValues = new Dictionary<Type, TimerData>();
        static SemanticTimer mInstance = null;



        static readonly ILog mLog = LogManager.GetLogger("SemanticMerge");
    }
}
