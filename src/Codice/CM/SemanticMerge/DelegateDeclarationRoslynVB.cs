/*
 * Builds a DelegateDeclaration from a Visual Basic delegate statement. Its name, line span,
 * attributes, comments, full text, modifiers and parameters are gathered through the shared
 * helpers in DeclarationRoslynVB and RoslynCommon.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class DelegateDeclarationRoslynVB
    {
        internal static DelegateDeclaration Build(
            SyntaxTree tree,
            DelegateStatementSyntax delegateSyntax)
        {
            // ValueText drops the escape brackets, so "[Error]" gives "Error".
            string identifier = delegateSyntax.Identifier.ValueText;

            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, delegateSyntax.FullSpan);

            var attributes = DeclarationRoslynVB.GetAttributeDeclarationList(delegateSyntax.AttributeLists);
            var leadingComments = RoslynCommon.GetLeadingComments(delegateSyntax);
            var trailingComments = RoslynCommon.GetTrailingComments(delegateSyntax);
            string content = delegateSyntax.ToFullString();

            var modifiers = DeclarationRoslynVB.GetModifiers(delegateSyntax.Modifiers);
            // A delegate written without a parameter list gets an empty parameter list.
            var parameters = DeclarationRoslynVB.GetParameters(delegateSyntax.ParameterList);

            return new DelegateDeclaration(
                identifier,
                "Delegate",
                attributes,
                leadingComments,
                trailingComments,
                location,
                content,
                null,
                modifiers,
                parameters);
        }
    }
}
