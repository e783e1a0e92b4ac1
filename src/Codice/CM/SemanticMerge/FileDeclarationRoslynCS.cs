/*
 * Builds the file-level FileDeclaration for a parsed C# compilation unit. It gathers the cleaned
 * comments that lead the end-of-file token, which is the text after the last member, along with
 * that token's raw text, the file's full-span location and its syntax errors. It also records the
 * file's start and end offsets, which exclude leading and trailing trivia. GetTokenLeadingComments
 * calls GetComments to turn trivia into comment strings.
 */
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;
using System;

namespace Codice.CM.SemanticMerge
{
    internal class FileDeclarationRoslynCS
    {
        internal static FileDeclaration Build(
            SyntaxTree tree,
            CompilationUnitSyntax file)
        {
            List<string> endOfFileComments =
                GetTokenLeadingComments(file.EndOfFileToken);

            // ToFullString keeps the token's trivia, so any trailing comments and whitespace at
            // the end of the file are preserved in this text.
            string endOfFile = file.EndOfFileToken.ToFullString();

            LocationSpan fileLocationSpan = RoslynCommon.GetLocationSpan(
                tree, file.FullSpan);

            List<Error> syntaxErrors = RoslynCommon.GetFileErrors(
                tree, file);

            return new FileDeclaration(
                Language.CSharp,
                endOfFileComments,
                fileLocationSpan,
                string.Empty,
                endOfFile,
                syntaxErrors,
                file.Span.Start,
                file.Span.End);
        }

        /// <summary>
        /// Returns null, not an empty list, when the token has no leading trivia at all.
        /// </summary>
        static List<string> GetTokenLeadingComments(SyntaxToken syntaxToken)
        {
            if (!syntaxToken.HasLeadingTrivia)
                return null;

            return GetComments(syntaxToken.LeadingTrivia);
        }

        /// <summary>
        /// Each trivia piece is cleaned by RoslynCommon.GetCleanTrivia, and pieces that clean to an
        /// empty string are skipped. The list is created lazily, so when every piece is dropped the
        /// result is null rather than an empty list.
        /// </summary>
        static List<string> GetComments(SyntaxTriviaList syntaxTriviaList)
        {
            List<string> result = null;

            foreach (SyntaxTrivia syntaxTrivia in syntaxTriviaList)
            {
                string convertedTrivia =
                    RoslynCommon.GetCleanTrivia(syntaxTrivia.ToString());

                if (convertedTrivia == string.Empty)
                    continue;

                if (result == null)
                    result = new List<string>();

                result.Add(convertedTrivia);
            }

            return result;
        }
    }
}
