/*
 * Shared Roslyn helpers for the Visual Basic declaration builders. They convert character spans
 * into zero-based line and column spans, turn tree diagnostics into "(line,col): message" errors,
 * cut raw source text by offsets, and collect the nonblank leading or trailing trivia of a node as
 * comment strings. Trivia is cleaned by removing CRLF pairs and trimming. A node with no nonblank
 * trivia gives null rather than an empty list.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class RoslynCommon
    {
        internal static LocationSpan GetLocationSpan(
            SyntaxTree tree,
            TextSpan nodeSpan)
        {
            try
            {
                // The span is shortened by one so the end position names the last character
                // instead of the one after it; a span starting at 10 with length 5 maps characters
                // 10 to 14. An empty span is kept as it is, because subtracting one would make its
                // length negative.
                TextSpan textSpan = nodeSpan.IsEmpty ? nodeSpan : new TextSpan(nodeSpan.Start, nodeSpan.Length - 1);

                FileLinePositionSpan span = tree.GetLineSpan(textSpan);

                return new LocationSpan(
                    span.StartLinePosition.Line,
                    span.StartLinePosition.Character,
                    span.EndLinePosition.Line,
                    span.EndLinePosition.Character);
            }
            catch (Exception)
            {
                // Any failure while mapping the span gives LocationSpan.Default instead of an
                // exception.
                return LocationSpan.Default;
            }
        }

        internal static List<Error> GetFileErrors(
            SyntaxTree tree,
            SyntaxNode fileNode)
        {
            // A node without diagnostics gives null, not an empty list.
            if (!fileNode.ContainsDiagnostics)
                return null;

            List<Error> result = new List<Error>();

            // Diagnostics are taken from the whole tree, not only from fileNode.
            foreach (Diagnostic diagnostic in tree.GetDiagnostics())
            {
                FileLinePositionSpan location = diagnostic.Location.GetLineSpan();
                // Roslyn lines and columns are zero-based, so one is added to each; an error on
                // the first character of line index 2 reads "(3,1): ...".
                string error = string.Format(
                    "({0},{1}): {2}",
                    location.StartLinePosition.Line + 1,
                    location.StartLinePosition.Character + 1,
                    diagnostic.GetMessage());

                result.Add(new Error(error));
            }

            return result;
        }

        /// <summary>
        /// Returns the source from the start of the node's full span, leading trivia included, up
        /// to beginTokenStart; for a full span starting at 100 and a begin token at 130, the 30
        /// characters between them are returned.
        /// </summary>
        internal static string GetHeaderFromContainerNode(
            SyntaxNode typeSyntax,
            int beginTokenStart)
        {
            string text = typeSyntax.SyntaxTree.ToString();
            int nodeStart = typeSyntax.FullSpan.Start;

            return text.Substring(
                nodeStart,
                beginTokenStart - nodeStart);
        }

        internal static List<string> GetLeadingComments(SyntaxNode node)
        {
            if (!node.HasLeadingTrivia)
            {
                return null;
            }

            return GetComments(node.GetLeadingTrivia());
        }

        internal static List<string> GetTrailingComments(SyntaxNode node)
        {
            if (!node.HasTrailingTrivia)
            {
                return null;
            }

            return GetComments(node.GetTrailingTrivia());
        }

        internal static string GetCleanTrivia(string triviaText)
        {
            // Only CRLF pairs are removed before trimming, and Trim then drops the surrounding
            // whitespace, so a blank line becomes "" and callers skip it.
            return triviaText.Replace("\r\n", "").Trim();
        }

        internal static List<string> GetComments(
            SyntaxTriviaList commonSyntaxTriviaList)
        {
            List<string> comments = null;
            SyntaxTriviaList.Enumerator enumerator = commonSyntaxTriviaList.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SyntaxTrivia currentTrivia = enumerator.Current;
                // Each trivia whose cleaned text is not blank, such as a comment, becomes one
                // entry in source order.
                string comment = RoslynCommon.GetCleanTrivia(currentTrivia.ToFullString());
                if (comment == string.Empty)
                {
                    continue;
                }
                if (comments == null)
                {
                    comments = new List<string>();
                }
                comments.Add(comment);
            }
            return comments;
        }
    }
}
