/*
 * Turns one Visual Basic attribute list that stands on its own into an AttributeDeclaration
 * holding its line span, leading and trailing comments and full source text. The attribute names
 * and arguments come from DeclarationRoslynVB.DoGetAttributeDeclaration, and the first attribute's
 * name becomes the identifier of the whole declaration.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class AttributeDeclarationRoslynVB
    {
        internal static AttributeDeclaration Build(
            SyntaxTree tree,
            AttributeListSyntax attributeSyntax)
        {
            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, attributeSyntax.FullSpan);

            var leadingComments = RoslynCommon.GetLeadingComments(attributeSyntax);
            var trailingComments = RoslynCommon.GetTrailingComments(attributeSyntax);
            string content = attributeSyntax.ToFullString();

            AttributeDeclaration parsedEntity = DeclarationRoslynVB.DoGetAttributeDeclaration(attributeSyntax);
            // The first attribute names the whole list, so for "<A(1), B>" the identifier is "A".
            string identifier = parsedEntity.Attributes[0].Identifier;

            return new AttributeDeclaration(
                identifier,
                "Attribute",
                leadingComments,
                trailingComments,
                location,
                content,
                parsedEntity.Attributes);
        }
    }
}
