/*
 * Builds the FileDeclaration for a Visual Basic compilation unit, recording its line span, the
 * parse errors found in the tree and the comments placed before the end-of-file token. The stored
 * content is only the end-of-file token with its trivia. The start and end values mark the file's
 * code without its surrounding trivia.
 */
using System;
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class FileDeclarationRoslynVB
    {
        internal static FileDeclaration Build(
            SyntaxTree tree,
            CompilationUnitSyntax file)
        {
            // Trivia leading the end-of-file token is whatever follows the last declaration, such
            // as closing comments; the result is null when there is none.
            List<string> comments = ProcessEndOfLineToken(file.EndOfFileToken);

            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, file.FullSpan);

            string content = file.EndOfFileToken.ToFullString();
            // The end-of-line text is left empty.
            string endOfLine = String.Empty;
            List<Error> errors = RoslynCommon.GetFileErrors(
                tree, file);

            return new FileDeclaration(
                Language.VB,
                comments,
                location,
                endOfLine,
                content,
                errors,
                file.Span.Start,
                file.Span.End);
        }

        static List<string> ProcessEndOfLineToken(
            SyntaxToken syntaxToken)
        {
            if (!syntaxToken.HasLeadingTrivia)
            {
                return null;
            }

            return GetComments(syntaxToken.LeadingTrivia);
        }

        static List<string> GetComments(
            SyntaxTriviaList syntaxTriviaList)
        {
            List<string> comments = null;
            foreach (SyntaxTrivia currentTrivia in syntaxTriviaList)
            {
                string comment = RoslynCommon.GetCleanTrivia(
                    currentTrivia.ToString());
                // Line breaks and whitespace clean to an empty string and are skipped, so only
                // nonblank trivia such as comments is kept.
                if (comment == string.Empty)
                {
                    continue;
                }
                // The list is created on the first kept comment, so trivia with nothing kept gives
                // null instead of an empty list.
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
