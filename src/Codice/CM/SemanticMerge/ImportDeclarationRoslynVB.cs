/*
 * Builds a UsingDeclaration for a Visual Basic Imports statement, with the kind "Imports", its
 * line span, comments and full text. The identifier is the text of every imports clause joined
 * with ", ", and no attributes are attached.
 */
using System.Text;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class ImportDeclarationRoslynVB
    {
        private const string SEPARATOR = ", ";

        internal static UsingDeclaration Build(
            SyntaxTree tree,
            ImportsStatementSyntax importSyntax)
        {
            // For "Imports System, System.Text" the identifier becomes "System, System.Text".
            string identifier = GetConcatenatedImports(importSyntax.ImportsClauses);

            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, importSyntax.FullSpan);

            // Imports statements take no attributes, and null is passed for them.
            System.Collections.Generic.List<AttributeDeclaration> attributes = null;

            var leadingComments = RoslynCommon.GetLeadingComments(importSyntax);
            var trailingComments = RoslynCommon.GetTrailingComments(importSyntax);
            string content = importSyntax.ToFullString();

            return new UsingDeclaration(
                identifier,
                "Imports",
                attributes,
                leadingComments,
                trailingComments,
                location,
                content);
        }

        private static string GetConcatenatedImports(
            SeparatedSyntaxList<ImportsClauseSyntax> separatedSyntaxList)
        {
            StringBuilder identifiers = new StringBuilder();

            foreach (ImportsClauseSyntax importsClauseSyntax in separatedSyntaxList)
            {
                identifiers.Append(importsClauseSyntax.ToString() + SEPARATOR);
            }

            // Cutting the last separator turns "A, B, " into "A, B"; this needs at least one
            // clause in the statement.
            identifiers.Remove(
                identifiers.Length - SEPARATOR.Length,
                SEPARATOR.Length);

            return identifiers.ToString();
        }
    }
}
