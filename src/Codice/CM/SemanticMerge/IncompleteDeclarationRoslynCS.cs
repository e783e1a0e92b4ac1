/*
 * Wraps a member declaration into an IncompleteDeclaration of kind "incomplete". The node keeps
 * its full text with trivia, its full-span location, its attributes and the comments before and
 * after it.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;
using Codice.CM.SemanticMerge.Parse.CS.Roslyn;

namespace Codice.CM.SemanticMerge
{
    internal static class IncompleteDeclarationRoslynCS
    {
        internal static IncompleteDeclaration Build(
            SyntaxTree tree,
            MemberDeclarationSyntax incompleteSyntax)
        {
            // The identifier is always empty here, whatever name the syntax may contain.
            string identifier = string.Empty; 

            LocationSpan locationSpan = RoslynCommon.GetLocationSpan(
                tree, incompleteSyntax.FullSpan);

            var attributeList = DeclarationRoslynCS.GetAttributeDeclarationList(
                incompleteSyntax.AttributeLists);

            var prevComment = RoslynCommon.GetLeadingComments(incompleteSyntax);

            var nextcomment = RoslynCommon.GetTrailingComments(incompleteSyntax);

            string body = incompleteSyntax.ToFullString();
            return new IncompleteDeclaration(
                identifier, "incomplete",attributeList,prevComment, nextcomment,
                locationSpan, body);
        }
    }
}
