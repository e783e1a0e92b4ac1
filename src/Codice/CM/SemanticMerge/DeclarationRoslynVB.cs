/*
 * Shared helpers that turn pieces of Visual Basic Roslyn syntax into the plain strings and lists
 * that the declaration builders store. Attribute lists become AttributeDeclaration objects holding
 * one Attribute per element, modifier tokens become their text, parameters become type and name
 * pairs, and As clauses become type text. GetBeginTerminator and GetStatementsText slice raw
 * source text so that a block's body can be rebuilt from its pieces.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class DeclarationRoslynVB
    {
        internal static List<AttributeDeclaration> GetAttributeDeclarationList(
            SyntaxList<AttributeListSyntax> syntaxList)
        {
            List<AttributeDeclaration> attributes = new List<AttributeDeclaration>();

            foreach (AttributeListSyntax attributeList in syntaxList)
            {
                attributes.Add(
                    DeclarationRoslynVB.DoGetAttributeDeclaration(attributeList));
            }

            return attributes;
        }

        internal static List<string> GetModifiers(SyntaxTokenList Modifiers)
        {
            List<string> modifiers = new List<string>();

            foreach (SyntaxToken modifier in Modifiers)
            {
                modifiers.Add(modifier.ValueText);
            }

            return modifiers;
        }

        internal static List<ParameterDeclaration> GetParameters(
            ParameterListSyntax parametersSyntax)
        {
            List<ParameterDeclaration> parametersList = new List<ParameterDeclaration>();

            // A declaration with no parameter list gives an empty list rather than null, so
            // callers can iterate the result directly.
            if (parametersSyntax == null)
                return parametersList;

            foreach (ParameterSyntax parameter in parametersSyntax.Parameters)
            {
                string parameterName = parameter.Identifier.ToString();
                // The type is null when the parameter has no As clause.
                string parameterType = GetType(parameter.AsClause);

                parametersList.Add(new ParameterDeclaration(
                    parameterType,
                    parameterName));
            }

            return parametersList;
        }

        /// <summary>
        /// For "As Integer" the result is "Integer", and for "As New Foo(1)" it is the whole new
        /// expression "New Foo(1)"; a missing clause or any other clause kind gives null.
        /// </summary>
        internal static string GetType(AsClauseSyntax asClause)
        {
            if (asClause == null)
                return null;

            if (asClause as SimpleAsClauseSyntax != null)
                return (asClause as SimpleAsClauseSyntax).Type.ToString().Trim();

            if (asClause as AsNewClauseSyntax != null)
                return (asClause as AsNewClauseSyntax).NewExpression.ToString().Trim();

            return null;
        }

        /// <summary>
        /// Returns the source text between the end of the node's span and the end of its full span,
        /// which is the statement's trailing trivia, such as a trailing comment and the line break.
        /// </summary>
        internal static string GetBeginTerminator(DeclarationStatementSyntax syntaxNode)
        {
            string text = syntaxNode.SyntaxTree.ToString();
            int nodeEnd = syntaxNode.Span.End;

            return text.Substring(
                nodeEnd,
                syntaxNode.FullSpan.End - nodeEnd);
        }

        internal static string GetStatementsText<TNode>(SyntaxList<TNode> statementList)
            where TNode : SyntaxNode
        {
            System.Text.StringBuilder list = new System.Text.StringBuilder();

            foreach (TNode node in statementList)
            {
                // Each element is treated as a StatementSyntax, and ToFullString keeps its trivia,
                // so the joined text reproduces the members exactly as written in the source.
                list.Append((node as StatementSyntax).ToFullString());
            }

            return list.ToString();
        }

        internal static AttributeDeclaration DoGetAttributeDeclaration(
            AttributeListSyntax attributeSyntax)
        {
            // The declaration keeps the text of the whole list with its trivia, while each element
            // is added below as a separate Attribute.
            AttributeDeclaration attributeDeclaration = new AttributeDeclaration(
                attributeSyntax.ToFullString());

            foreach (AttributeSyntax attributeElement in attributeSyntax.Attributes)
            {
                attributeDeclaration.AddAttribute(GetAttribute(attributeElement));
            }

            return attributeDeclaration;
        }

        static AttributeDeclaration.Attribute GetAttribute(
            AttributeSyntax attribute)
        {
            string attributeName = attribute.Name.ToString();

            // An attribute written without parentheses gets null parameters, while "()" gives an
            // empty list, so the two forms stay distinct.
            if (attribute.ArgumentList == null)
                return new AttributeDeclaration.Attribute(attributeName, null);

            List<string> attributeParams = new List<string>();

            foreach (ArgumentSyntax attributeParam in attribute.ArgumentList.Arguments)
            {
                // Each argument is kept as its source text, so a named argument such as "Name:=1"
                // stays whole.
                attributeParams.Add(attributeParam.ToString());
            }

            return new AttributeDeclaration.Attribute(attributeName, attributeParams);
        }
    }
}
