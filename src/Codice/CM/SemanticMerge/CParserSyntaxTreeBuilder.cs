/*
 * Public entry point that parses C code given as a string. Parse writes the code to a temporary .c
 * file and runs the shared CParser on it. If that fails, it retries once with code rewritten by a
 * ClangIssuesRecoverer and maps the resulting tree back to the original text. The clang arguments
 * are read from the configuration file only when the first instance is constructed. The static
 * CParser is then shared by all instances, so GetParsingStats reports the last parse made through
 * any of them.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.SemanticMerge
{
    public class CParserSyntaxTreeBuilder : IParser, IParserStats,
        ILocationDependantParser
    {
        public CParserSyntaxTreeBuilder()
        {
            // The static parser is created once, so configuration changes after that are not
            // picked up.
            if (mCParser == null)
                mCParser = new CParser(GetParserArguments());
        }

        public Codice.Tree.TreeNode Parse(string code)
        {
            return Parse(code, null);
        }

        public Codice.Tree.TreeNode Parse(string code, string location)
        {
            ClangIssuesRecoverer issuesRecoverer = new ClangIssuesRecoverer();
            // Directives are protected even on the first attempt. The same recoverer is passed
            // down so CParser can restore the original text before its text-based passes.
            code = issuesRecoverer.ProtectPreprocessorDirective(code);

            Codice.Tree.TreeNode result = DoParse(code, location, issuesRecoverer);

            if (result != null)
                return result;

            // Only when clang couldn't parse the original code we retry with
            // the rewritten code without code preserving.
            // The reason is that when we protect the code we lose information
            // and the resulting tree is worse than the result with the original code
            // with unrecognized declarations that will be saved as text.
            code = issuesRecoverer.ProtectCode(code);

            // If the rewrite protected nothing, a second attempt would repeat the failed one, so
            // null is returned.
            if (!issuesRecoverer.HasProtectedCode())
                return result;

            result = DoParse(code, location, issuesRecoverer);

            if (result == null)
                return null;

            // The tree was built from rewritten code, so the recoverer maps it back onto the
            // original text.
            result = issuesRecoverer.RestoreOriginalTree(result);

            return result;
        }

        public ParserStats GetParsingStats()
        {
            ParserStats stats = mCParser.GetStats();

            // All-zero stats are returned when there was no parse yet, or the last one failed
            // before counting.
            if (stats == null)
                stats = new ParserStats(0, 0, 0, 0);

            return stats;
        }

        string[] GetParserArguments()
        {
            CParserConfig config = new CParserConfig();
            config.Load();
            return config.ToArguments();
        }

        Codice.Tree.TreeNode DoParse(string code, string location, ClangIssuesRecoverer recoverer)
        {
            // Stopped in finally, so every attempt is timed, including failed ones.
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.CParserC_BuildSyntaxTrees);

            string codeFile = null;

            try
            {
                // These are static fields on the tree types shared by every user of them, so they
                // are assigned on every parse rather than once.
                Codice.Tree.Declaration.BEGIN_SEPARATOR = "{";
                Codice.Tree.Declaration.NOT_ALLOWED_MOVE_ALIASES = null;
                Codice.Tree.Declaration.NOT_ALLOWED_RENAME_ALIASES = null;
                Codice.Tree.PropertyDeclaration.BODY_KEYWORDS = null;
                // The temporary file is created in the given location; location is null when
                // called through Parse(code).
                codeFile = TmpFSHelper.GetTmpFilePathWithExtensionInLocation(
                    ".c", location);
                File.WriteAllText(codeFile, code);
                return mCParser.Parse(codeFile, recoverer);
            }
            catch (DllNotFoundException e)
            {
                mLog.ErrorFormat("Error loading the cparser: {0}", e.Message);
                mLog.DebugFormat("Stack trace: {0}", e.StackTrace);

                string libClangDll = GetLibClangDllName(e.Message);

                if (libClangDll == null)
                    throw e;

                throw new Exception(string.Format(INIT_PARSER_ERROR, libClangDll));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error parsing the code: {0}", ex.Message);
                mLog.DebugFormat("Stack trace: {0}", ex.StackTrace);
                return null;
            }
            finally
            {
                // Runs on success and on failure. codeFile is still null if creating the temporary
                // path threw.
                TmpFSHelper.DeleteTmpFile(codeFile);
                SemanticTimer.Get().StopTimer(SemanticTimer.Type.CParserC_BuildSyntaxTrees);
            }
        }

        string GetLibClangDllName(string message)
        {
            // "libclang64" is tested first because it contains "libclang"; a message naming
            // libclang64 would otherwise be reported as libclang.
            if (message.Contains(LIBCLANG64_NAME))
                return LIBCLANG64_NAME;

            if (message.Contains(LIBCLANG_NAME))
                return LIBCLANG_NAME;

            return null;
        }

        static CParser mCParser;

        static ILog mLog = LogManager.GetLogger("CParserSyntaxTreeBuilder");

        private const string LIBCLANG_NAME = "libclang";
        private const string LIBCLANG64_NAME = "libclang64";

        /// <summary>
        /// {0} receives the library name returned by GetLibClangDllName.
        /// </summary>
        private const string INIT_PARSER_ERROR =
            "{0} can't be loaded. This library is needed to parse C files" +
            " to calculate semantic differences." +
            " This usually happens when Microsoft C Runtime 2013 is not available," +
            " you can download it here:" +
            " http://www.microsoft.com/en-au/download/confirmation.aspx?id=40784";
    }
}
