/*
 * Runs an automatic three-way merge for a conflict in which both sides changed the same
 * declaration. TryGetResultText writes the base text and the two changed texts to temporary files.
 * It picks a comparison method from the ignore-format flag and hands the four paths to an
 * IAutomatic3WayMergeExecutor. If the executor succeeds, it reads the merged text back from the
 * result path. One executor merges in-process through Automatic3WayMerge.Merge; the other launches
 * a mergetool command whose @-placeholders are filled from MergeVariables and treats exit code 0
 * as success.
 */
using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Merge;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// In-process executor: passes the four paths and the comparison method straight to
    /// Automatic3WayMerge.Merge and returns its result unchanged.
    /// </summary>
    public class Automatic3WayMergeExecutor : IAutomatic3WayMergeExecutor
    {
        bool IAutomatic3WayMergeExecutor.Execute3WayMerge(
            string basePath, string srcPath, string dstPath, string resultPath,
            ComparisonMethodTypes comparisonMethod)
        {
            return Automatic3WayMerge.Merge(
                basePath, srcPath, dstPath, resultPath, comparisonMethod);
        }
    }

    public static class AutomaticConflict3WayMergeExecutor
    {
        /// <summary>
        /// Returns false without running any merge unless both sides of the conflict are
        /// DiffChanged. The out text stays null on every false path and holds the merged text only
        /// when the method returns true.
        /// </summary>
        internal static bool TryGetResultText(
        Conflict conflict, bool bIgnoreFormatChanges,
        IAutomatic3WayMergeExecutor executor, out string resultText)
        {
            resultText = null;
            DiffChanged srcDiffChanges = conflict.SrcDiff as DiffChanged;
            DiffChanged dstDiffChanges = conflict.DstDiff as DiffChanged;

            if (srcDiffChanges == null || dstDiffChanges == null)
                return false;

            string basePath = null;
            string srcPath = null;
            string dstPath = null;

            try
            {
                // The base text comes from the source side's BaseDeclaration; the destination diff
                // contributes only its changed Declaration.
                basePath = GetTextFile(srcDiffChanges.BaseDeclaration);
                srcPath = GetTextFile(srcDiffChanges.Declaration);
                dstPath = GetTextFile(dstDiffChanges.Declaration);
                string resultPath = GetResultFileName();

                // true maps to IgnoreIndentationChanges and false to TextComparison.
                ComparisonMethodTypes comparisonMethod = bIgnoreFormatChanges ?
                        ComparisonMethodTypes.IgnoreIndentationChanges :
                        ComparisonMethodTypes.TextComparison;

                if (!executor.Execute3WayMerge(
                    basePath, srcPath, dstPath, resultPath, comparisonMethod))
                    return false;

                // On success the result file is read and removed in one step.
                resultText = TextDumper.ReadAndDeleteTempFile(resultPath);
                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception is logged and reported as false rather than rethrown, including
                // one raised while writing the temp files.
                mLog.ErrorFormat("Error executing merge tool to solve automatic conflict: {0} {1}",
                    ex.Message, ex.StackTrace);
                return false;
            }
            finally {
                // A path is non-null only if its file was written, so a failure partway through
                // deletes just the files already created.
                if (basePath != null)
                    TextDumper.SafeDeleteFile(basePath);

                if (srcPath != null)
                    TextDumper.SafeDeleteFile(srcPath);

                if (dstPath != null)
                    TextDumper.SafeDeleteFile(dstPath);
            }
        }

        static string GetTextFile(Codice.Tree.Declaration declaration)
        {
            return TextDumper.DumpTextToTempFile(
                declaration.GetTextForMergeResolution(), DEFAULT_TMP_EXTENSION);
        }

        static string GetResultFileName()
        {
            return TmpFSHelper.GetTmpFilePathWithExtension(DEFAULT_TMP_EXTENSION);
        }

        const string DEFAULT_TMP_EXTENSION = ".tmp";
        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("ToolExecutor");
    }

    public class AutomaticExternal3WayMergeToolExecutor : IAutomatic3WayMergeExecutor
    {
        /// <summary>
        /// Private, so instances come only from Build, which fixes the command line once.
        /// </summary>
        AutomaticExternal3WayMergeToolExecutor(string tool)
        {
            mTool = tool;
        }

        public static AutomaticExternal3WayMergeToolExecutor Build()
        {
            return new AutomaticExternal3WayMergeToolExecutor(GetDefaultToolCommand());
        }

        bool IAutomatic3WayMergeExecutor.Execute3WayMerge(
            string basePath, string srcPath, string dstPath, string resultPath,
            ComparisonMethodTypes comparisonMethod)
        {
            // Each key must match an @-placeholder in DEFAULT_MERGETOOL_AUTOMATIC_EXEC. The
            // comparison method is passed as its enum name, e.g. TextComparison.
            MergeVariables toolVars = new MergeVariables();
            toolVars.AddPair("basefile", basePath);
            toolVars.AddPair("sourcefile", srcPath);
            toolVars.AddPair("destinationfile", dstPath);
            toolVars.AddPair("output", resultPath);
            toolVars.AddPair("comparationmethod", comparisonMethod.ToString());
 
            int exitCode = ToolExecutor.ExecuteToolWaitForExit(mTool, toolVars);
            return exitCode == SUCCESS_EXIT_CODE;
        }

        static string GetDefaultToolCommand()
        {
            string appPath = Config.GetAppPath();
            string toolWithPath = System.IO.Path.Combine(appPath, DEFAULT_MERGETOOL);
            // Looks for mergetool.exe in the application path; if it is not there, the command
            // uses the bare name mergetool. The .exe suffix is added only for this existence
            // check.
            if (!System.IO.File.Exists(toolWithPath + ".exe"))
                toolWithPath = DEFAULT_MERGETOOL;

            // Yields, for example, "<appPath>\mergetool" followed by the argument template; the
            // constant already starts with a space, so two spaces follow the quoted path.
            return string.Format("\"{0}\" {1}", toolWithPath, DEFAULT_MERGETOOL_AUTOMATIC_EXEC);
        }

        string mTool;

        const string DEFAULT_MERGETOOL_AUTOMATIC_EXEC =
            " -b=\"@basefile\" -s=\"@sourcefile\" -d=\"@destinationfile\" -r=\"@output\"" +
            " -i=\"@comparationmethod\"" +
            " --automatic --silent";
        const string DEFAULT_MERGETOOL = "mergetool";
        const int SUCCESS_EXIT_CODE = 0;
    }
}
