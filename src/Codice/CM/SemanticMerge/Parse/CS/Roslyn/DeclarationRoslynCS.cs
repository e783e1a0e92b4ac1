/*
 * Shared helpers that turn Roslyn syntax for attributes, modifiers and parameters into the plain
 * lists used by the declaration builders. Each helper keeps source order. Attribute lists are
 * parsed per bracket group, and each group becomes one AttributeDeclaration holding its
 * attributes.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.Parse.CS.Roslyn
{
    internal static class DeclarationRoslynCS
    {
        /// <summary>
        /// Produces one entry per bracketed group, so "[A][B]" gives two declarations and "[A, B]"
        /// gives one.
        /// </summary>
        internal static List<AttributeDeclaration> GetAttributeDeclarationList(
            SyntaxList<AttributeListSyntax> syntaxList)
        {
            List<AttributeDeclaration> result = new List<AttributeDeclaration>();

            foreach (AttributeListSyntax attributeSyntax in syntaxList)
                result.Add(DoGetAttributeDeclaration(attributeSyntax));

            return result;
        }

        /// <summary>
        /// Collects the ValueText of each modifier token in source order, for example "public",
        /// "static".
        /// </summary>
        internal static List<string> GetModifiers(SyntaxTokenList Modifiers)
        {
            List<string> result = new List<string>();

            foreach (SyntaxToken modifier in Modifiers)
                result.Add(modifier.ValueText);

            return result;
        }

        internal static List<ParameterDeclaration> GetParameters(
            BaseParameterListSyntax parametersSyntax)
        {
            List<ParameterDeclaration> result = new List<ParameterDeclaration>();

            foreach (ParameterSyntax parameter in parametersSyntax.Parameters)
            {
                string identifier = parameter.Identifier.ValueText;

                string type = null;

                // A parameter written without a type keeps a null type instead of empty text.
                if (parameter.Type != null)
                    type = parameter.Type.ToString().Trim();

                result.Add(new ParameterDeclaration(type, identifier));
            }

            return result;
        }

        internal static AttributeDeclaration DoGetAttributeDeclaration(
            AttributeListSyntax attributeSyntax)
        {
            // The declaration's text is the list's full source, trivia included.
            AttributeDeclaration result =
                new AttributeDeclaration(attributeSyntax.ToFullString());

            foreach (AttributeSyntax attribute in attributeSyntax.Attributes)
                result.AddAttribute(GetAttribute(attribute));

            return result;
        }

        internal static AttributeDeclaration.Attribute GetAttribute(
            AttributeSyntax attribute)
        {
            // The name is kept as written, so "System.Obsolete" stays qualified.
            string name = attribute.Name.ToString();

            // An attribute without parentheses gets null arguments, while "[Foo()]" gets an empty
            // list, so the two stay distinguishable.
            if (attribute.ArgumentList == null)
                return new AttributeDeclaration.Attribute(name, null);

            List<string> arguments = new List<string>();

            // Each argument's text is kept as written, named arguments included, for example
            // "Message = \"x\"".
            foreach (AttributeArgumentSyntax argument in attribute.ArgumentList.Arguments)
                arguments.Add(argument.ToString());

            return new AttributeDeclaration.Attribute(name, arguments);
        }
    }
}
