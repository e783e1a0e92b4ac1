/*
 * Turns one Option statement into an OptionDeclaration whose identifier is the statement's own
 * text, while the span and full text also cover the surrounding trivia.
 */
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class OptionDeclarationRoslynVB
    {
        internal static OptionDeclaration Build(SyntaxTree tree,
            OptionStatementSyntax optionSyntax)
        {
            // ToString omits leading and trailing trivia, so the identifier is just "Option Strict
            // On" while fullText below keeps the comments and line breaks.
            string identifier = optionSyntax.ToString();
            LocationSpan location = RoslynCommon.GetLocationSpan(tree, optionSyntax.FullSpan);
            List<AttributeDeclaration> attributeDeclarationList = null; // no attributes in option
            List<string> leadingComments = RoslynCommon.GetLeadingComments(optionSyntax);
            List<string> trailingComments = RoslynCommon.GetTrailingComments(optionSyntax);
            string fullText = optionSyntax.ToFullString();

            return new OptionDeclaration(identifier, "Option",
                attributeDeclarationList, leadingComments, trailingComments,
                location, fullText);
        }
    }
}
