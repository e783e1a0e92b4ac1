/*
 * Formats Visual Basic with Roslyn in the same steps as the C# formatter. FormatCode parses,
 * normalizes with four-space indents and CRLF, removes end-of-line trivia, normalizes again and
 * runs the workspace formatter, while FormatDocument only runs the workspace formatter. Both log
 * and return the input unchanged on any exception.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.Formatting;

using Codice.LogWrapper;

namespace Codice.CM.SemanticMerge
{
    public class RoslynFormatterVB : BaseFormatter
    {
        public override string FormatDocument(string code)
        {
            try
            {
                SyntaxTree tree = VisualBasicSyntaxTree.ParseText(code);

                return Formatter.Format(tree.GetRoot(), mWorkspace).ToFullString();
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("Error formatting document: {0}", ex.Message);
                mLog.DebugFormat("Stack trace: {0}", ex.StackTrace);
                return code;
            }
        }

        protected override string GetCommentLineMark()
        {
            return COMMENT_LINE_MARK;
        }

        protected override string FormatCode(string code)
        {
            try
            {
                SyntaxTree tree = VisualBasicSyntaxTree.ParseText(code);

                // The third argument, false, keeps elastic trivia out of the normalized tree.
                SyntaxNode normalized = tree.GetRoot().NormalizeWhitespace(
                    "    ",
                    "\r\n",
                    false);

                SyntaxNode noEOL = mRewriter.Visit(normalized)
                    .NormalizeWhitespace(
                        "    ",
                        "\r\n",
                        false);

                return Formatter.Format(noEOL, mWorkspace).ToFullString();
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("Error formatting the code: {0}", ex.Message);
                mLog.DebugFormat("Stack trace: {0}", ex.StackTrace);
                return code;
            }
        }

        class VisualBasicEndOfLineRemover : VisualBasicSyntaxRewriter
        {
            public override SyntaxTrivia VisitTrivia(SyntaxTrivia trivia)
            {
                if (trivia.Kind() == SyntaxKind.EndOfLineTrivia)
                {
                    // A default SyntaxTrivia replaces each end-of-line trivia, removing it from
                    // the tree.
                    return new SyntaxTrivia();
                }

                return base.VisitTrivia(trivia);
            }
        }

        public RoslynFormatterVB()
        {
            // Unlike the C# formatter, workspace creation here is not timed.
            mWorkspace = new AdhocWorkspace();
            mRewriter = new VisualBasicEndOfLineRemover();
        }

        Workspace mWorkspace;
        VisualBasicEndOfLineRemover mRewriter;

        /// <summary>
        /// VB line comments start with an apostrophe, so body marks are hidden behind it while
        /// formatting.
        /// </summary>
        const string COMMENT_LINE_MARK = "'";
        static ILog mLog = LogManager.GetLogger("RoslynFormatterVB");

        /// <summary>
        /// The static constructor installs the Roslyn assembly resolver before the first instance
        /// is built.
        /// </summary>
        static RoslynFormatterVB()
        {
            RoslynAssemblyResolver.InstallAssemblyResolver();
        }
    }
}
