/*
 * Builds the NamespaceDeclaration for a Namespace block, recording its cleaned name, block-wide
 * span and comments, the header text up to the end of the Namespace statement, and the End
 * Namespace text as terminator; the members inside are handled by the caller.
 */
using System;
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class NamespaceDeclarationRoslynVB
    {
        internal static NamespaceDeclaration Build(
            SyntaxTree tree, NamespaceBlockSyntax namespaceSyntax)
        {
            string identifier = GetNamespaceIdentifier(namespaceSyntax.NamespaceStatement.Name);
            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, namespaceSyntax.FullSpan);
            List<AttributeDeclaration> attributeDeclarationList = null; // attributes not supported in namespaces
            List<string> leadingComments = RoslynCommon.GetLeadingComments(namespaceSyntax);
            List<string> trailingComments = RoslynCommon.GetTrailingComments(namespaceSyntax);
            // Only text up to the end of the Namespace statement counts as header, so member text
            // stays out of it; the members become child nodes instead.
            string fullText = RoslynCommon.GetHeaderFromContainerNode(namespaceSyntax,
                namespaceSyntax.NamespaceStatement.FullSpan.End);
            string terminatorText = namespaceSyntax.EndNamespaceStatement.ToFullString();

            return new NamespaceDeclaration(identifier, "Namespace",
                attributeDeclarationList, leadingComments, trailingComments,
                location, fullText, terminatorText);
        }

        /// <summary>
        /// Keeps the text before the first apostrophe, which starts a Visual Basic comment, then
        /// removes line breaks and trims; for example "Foo.Bar ' main" becomes "Foo.Bar".
        /// </summary>
        static string GetNamespaceIdentifier(NameSyntax name)
        {
            // Some namespaces doesn't have a ValueText for the Identifier, 
            // seems that it's problem with rosyln, quickfix
            return name.ToString().Split('\'')[0].Replace("\r", "").Replace("\n", "").Trim();
        }
    }
}
