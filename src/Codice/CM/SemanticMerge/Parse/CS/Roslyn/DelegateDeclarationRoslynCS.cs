/*
 * Builds a DelegateDeclaration, labeled "delegate", from a Roslyn delegate declaration. It gathers
 * span, attributes, comments and full text through the shared helpers, then adds the return type,
 * modifiers and parameters.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.Parse.CS.Roslyn
{
    internal class DelegateDeclarationRoslynCS
    {
        internal static DelegateDeclaration Build(
            SyntaxTree tree,
            DelegateDeclarationSyntax delegateSyntax)
        {
            string identifier = delegateSyntax.Identifier.ValueText;

            LocationSpan span = RoslynCommon.GetLocationSpan(
                tree, delegateSyntax.FullSpan);

            List<AttributeDeclaration> attributeList =
                DeclarationRoslynCS.GetAttributeDeclarationList(
                    delegateSyntax.AttributeLists);

            var leadingComments = RoslynCommon.GetLeadingComments(delegateSyntax);

            var trailingComments = RoslynCommon.GetTrailingComments(delegateSyntax);

            string fullText = delegateSyntax.ToFullString();

            // ToString gives the type text without surrounding trivia, for example "Task<int>".
            string returnType = delegateSyntax.ReturnType.ToString();

            List<string> modifiers =
                DeclarationRoslynCS.GetModifiers(delegateSyntax.Modifiers);

            // Parameters keep declaration order, and each holds its trimmed type text and name.
            List<ParameterDeclaration> parameters =
                DeclarationRoslynCS.GetParameters(delegateSyntax.ParameterList);

            return new DelegateDeclaration(
                identifier, "delegate",
                attributeList, leadingComments, trailingComments,
                span, fullText, returnType, modifiers, parameters);
        }
    }
}
