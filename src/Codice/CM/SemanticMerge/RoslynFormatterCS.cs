/*
 * Formats C# with Roslyn. FormatCode parses the text and normalizes whitespace with four-space
 * indents and CRLF line ends. It then strips every end-of-line trivia with a rewriter, normalizes
 * again and finally applies the workspace formatter. FormatDocument only applies the workspace
 * formatter to the parsed text. Both log and return the input unchanged when anything throws.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Formatting;

using Codice.LogWrapper;

namespace Codice.CM.SemanticMerge
{
    public class RoslynFormatterCS : BaseFormatter
    {
        public override string FormatDocument(string code)
        {
            try
            {
                SyntaxTree tree = CSharpSyntaxTree.ParseText(code);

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
                SyntaxTree tree = CSharpSyntaxTree.ParseText(code);

                // The third argument, false, keeps elastic trivia out of the normalized tree.
                SyntaxNode normalized = tree.GetRoot().NormalizeWhitespace(
                    "    ",
                    "\r\n",
                    false);

                // The second NormalizeWhitespace lays spacing out again after the line breaks have
                // been removed.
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

        class CSharpEndOfLineRemover : CSharpSyntaxRewriter
        {
            public override SyntaxTrivia VisitTrivia(SyntaxTrivia trivia)
            {
                if (trivia.Kind() == SyntaxKind.EndOfLineTrivia)
                {
                    // Returning a default SyntaxTrivia in place of the end-of-line trivia drops it
                    // from the rewritten tree.
                    return new SyntaxTrivia();
                }

                return base.VisitTrivia(trivia);
            }
        }

        public RoslynFormatterCS()
        {
            // Only the workspace creation is timed; the rewriter is created after the timer stops.
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.RoslynFormatter_CreateCustomWorkspace);
            mWorkspace = new AdhocWorkspace();

            SemanticTimer.Get().StopTimer(SemanticTimer.Type.RoslynFormatter_CreateCustomWorkspace);
            mRewriter = new CSharpEndOfLineRemover();
        }

        Workspace mWorkspace;
        CSharpEndOfLineRemover mRewriter;

        const string COMMENT_LINE_MARK = "//";
        static ILog mLog = LogManager.GetLogger("RoslynFormatterCS");

        /// <summary>
        /// The static constructor installs the Roslyn assembly resolver once, before the first
        /// instance is built or a static member is used.
        /// </summary>
        static RoslynFormatterCS()
        {
            RoslynAssemblyResolver.InstallAssemblyResolver();
        }
    }
}
