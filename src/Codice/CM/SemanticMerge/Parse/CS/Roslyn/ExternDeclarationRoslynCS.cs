/*
 * Builds an ExternDeclaration, labeled "extern", from a Roslyn extern alias directive, keeping its
 * span, surrounding comments and full text.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.Parse.CS.Roslyn
{
    internal class ExternDeclarationRoslynCS
    {
        internal static ExternDeclaration Build(SyntaxTree tree, ExternAliasDirectiveSyntax externSyntax)
        {
            // This is the alias name, for example "Lib" for "extern alias Lib;".
            string identifier = externSyntax.Identifier.ToString();

            LocationSpan span = RoslynCommon.GetLocationSpan(
                tree, externSyntax.FullSpan);

            // Extern alias directives carry no attribute lists, so none is passed.
            List<AttributeDeclaration> attributeList = null;

            var leadingComments = RoslynCommon.GetLeadingComments(externSyntax);

            var trailingComments = RoslynCommon.GetTrailingComments(externSyntax);

            string fullText = externSyntax.ToFullString();

            return new ExternDeclaration(
                identifier, "extern", attributeList, leadingComments, trailingComments, span, fullText);
        }
    }
}
