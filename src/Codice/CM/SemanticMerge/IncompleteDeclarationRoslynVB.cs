/*
 * Wraps Visual Basic syntax that does not form a complete declaration in an IncompleteDeclaration
 * with an empty identifier and the kind "Incomplete", keeping its line span, comments and full
 * text. One overload takes an incomplete member and keeps its attribute lists. The other takes any
 * statement and attaches an empty attribute list.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class IncompleteDeclarationRoslynVB
    {
        internal static IncompleteDeclaration Build(
            SyntaxTree tree,
            IncompleteMemberSyntax incompleteSyntax)
        {
            // The identifier is empty, so entries of this kind cannot be told apart by name.
            string identifier = string.Empty;

            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, incompleteSyntax.FullSpan);

            var attributes = DeclarationRoslynVB.GetAttributeDeclarationList(incompleteSyntax.AttributeLists);
            var leadingComments = RoslynCommon.GetLeadingComments(incompleteSyntax);
            var trailingComments = RoslynCommon.GetTrailingComments(incompleteSyntax);
            string content = incompleteSyntax.ToFullString();

            return new IncompleteDeclaration(
                identifier,
                "Incomplete",
                attributes,
                leadingComments,
                trailingComments,
                location,
                content);
        }

        internal static IncompleteDeclaration Build(
            SyntaxTree tree,
            StatementSyntax statementSyntax)
        {
            string identifier = string.Empty;

            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, statementSyntax.FullSpan);

            // StatementSyntax exposes no attribute lists, so an empty list is passed rather than
            // null.
            var attributes = new System.Collections.Generic.List<AttributeDeclaration>();
            var leadingComments = RoslynCommon.GetLeadingComments(statementSyntax);
            var trailingComments = RoslynCommon.GetTrailingComments(statementSyntax);
            string content = statementSyntax.ToFullString();

            return new IncompleteDeclaration(
                identifier,
                "Incomplete",
                attributes,
                leadingComments,
                trailingComments,
                location,
                content);
        }
    }
}
