/*
 * Builds a standalone AttributeDeclaration, labeled "attribute", for one bracketed attribute list,
 * reusing DeclarationRoslynCS to parse the attributes inside it.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.Parse.CS.Roslyn
{
    internal static class AttributeDeclarationRoslynCS
    {
        internal static AttributeDeclaration Build(
            SyntaxTree tree, AttributeListSyntax attributeSyntax)
        {
            LocationSpan span = RoslynCommon.GetLocationSpan(
                tree, attributeSyntax.FullSpan);

            var leadingComments = RoslynCommon.GetLeadingComments(attributeSyntax);

            var trailingComments = RoslynCommon.GetTrailingComments(attributeSyntax);

            string fullText = attributeSyntax.ToFullString();

            // This intermediate declaration is built only for its parsed Attributes; the result
            // below gets its own span, comments and text.
            AttributeDeclaration attributeDeclaration =
                DeclarationRoslynCS.DoGetAttributeDeclaration(attributeSyntax);

            // The declaration is named after the first attribute in the brackets, so
            // "[Serializable, Obsolete]" is identified as "Serializable".
            string identifier = attributeDeclaration.Attributes[0].Identifier;

            return new AttributeDeclaration(
                identifier, "attribute",
                leadingComments, trailingComments, span, fullText,
                attributeDeclaration.Attributes);
        }
    }
}
