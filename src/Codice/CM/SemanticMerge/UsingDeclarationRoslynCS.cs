/*
 * Builds a UsingDeclaration from a Roslyn using directive, keeping its name, full-span location,
 * comments and full text with trivia.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    class UsingDeclarationRoslynCS
    {
        internal static UsingDeclaration Build(
            SyntaxTree tree,
            UsingDirectiveSyntax usingSyntax)
        {
            // Name excludes the keywords and any alias, e.g. "using static System.Math;" gives
            // "System.Math".
            string plasticName = usingSyntax.Name.ToString();

            LocationSpan span = RoslynCommon.GetLocationSpan(
                tree, usingSyntax.FullSpan);

            // Using directives carry no attributes, so the list is null rather than empty.
            System.Collections.Generic.List<AttributeDeclaration> attributeList = null;

            System.Collections.Generic.List<string> leadingComments =
                RoslynCommon.GetLeadingComments(usingSyntax);
            System.Collections.Generic.List<string> trailingComments =
                RoslynCommon.GetTrailingComments(usingSyntax);

            string plasticText = usingSyntax.ToFullString();

            return new UsingDeclaration(
                plasticName, "using",
                attributeList,
                leadingComments, trailingComments,
                span,
                plasticText);
        }
    }
}
