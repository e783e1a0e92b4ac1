/*
 * Converts properties, indexers and event declarations with accessors into PropertyDeclaration
 * nodes. The node holds an identifier, a kind label stored as alias, the type text, and the
 * accessor or expression body. Helpers dispatch on the concrete subtype. GetIdentifier throws for
 * subtypes it does not recognise, so Build fails for those before any other work is done.
 */
using System;
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;
using Codice.CM.SemanticMerge.Parse.CS.Roslyn;

namespace Codice.CM.SemanticMerge
{
    internal class PropertyDeclarationRoslynCS
    {
        internal static PropertyDeclaration Build(
            SyntaxTree tree,
            BasePropertyDeclarationSyntax propertySyntax)
        {
            string identifier = GetIdentifier(propertySyntax);

            LocationSpan locationSpan = RoslynCommon.GetLocationSpan(
                tree, propertySyntax.FullSpan);

            List<AttributeDeclaration> attributeList = DeclarationRoslynCS.GetAttributeDeclarationList(
                propertySyntax.AttributeLists);

            List<string> prevComment = RoslynCommon.GetLeadingComments(
                propertySyntax);

            List<string> nextComment = RoslynCommon.GetTrailingComments(
                propertySyntax);

            string body = propertySyntax.ToFullString();

            // The alias passed on is the kind label, such as "indexer property", not a type name.
            string alias = GetAlias(propertySyntax);

            string type = GetType(propertySyntax);

            string functionBody = GetBody(propertySyntax);

            List<string> modifiers = DeclarationRoslynCS.GetModifiers(
                propertySyntax.Modifiers);

            return new PropertyDeclaration(
                identifier, alias, attributeList, prevComment, nextComment,
                locationSpan, body, type, functionBody, modifiers);
        }

        /// <summary>
        /// Events and indexers get their own labels; properties and any other subtype fall through
        /// to "property".
        /// </summary>
        static string GetAlias(BasePropertyDeclarationSyntax propertySyntax)
        {
            if (propertySyntax is EventDeclarationSyntax)
                return "event property";

            if (propertySyntax is IndexerDeclarationSyntax)
                return "indexer property";

            return "property";
        }

        /// <summary>
        /// Indexers have no name of their own, so their identifier is the keyword text "this".
        /// </summary>
        static string GetIdentifier(BasePropertyDeclarationSyntax propertySyntax)
        {
            if (propertySyntax is PropertyDeclarationSyntax)
                return (propertySyntax as PropertyDeclarationSyntax).Identifier.ValueText;

            if (propertySyntax is EventDeclarationSyntax)
                return (propertySyntax as EventDeclarationSyntax).Identifier.ValueText;

            if (propertySyntax is IndexerDeclarationSyntax)
                return (propertySyntax as IndexerDeclarationSyntax).ThisKeyword.ValueText;

            throw new NotSupportedException("Subtype of property not supported.");
        }

        /// <summary>
        /// Predefined types such as "int" are returned as written, while other type text is trimmed
        /// at its end.
        /// </summary>
        static string GetType(BasePropertyDeclarationSyntax propertySyntax)
        {
            if (propertySyntax.Type is PredefinedTypeSyntax)
                return propertySyntax.Type.ToString();

            return propertySyntax.Type.ToString().TrimEnd();
        }

        /// <summary>
        /// An accessor list takes priority and is returned with its trivia. Otherwise a property or
        /// indexer returns its "=&gt; ..." expression body, and an event with no accessor list
        /// returns null.
        /// </summary>
        static string GetBody(BasePropertyDeclarationSyntax propertySyntax)
        {
            if (propertySyntax.AccessorList != null)
                return propertySyntax.AccessorList.ToFullString();

            if (propertySyntax is PropertyDeclarationSyntax)
                return (propertySyntax as PropertyDeclarationSyntax).ExpressionBody.ToFullString();

            if (propertySyntax is IndexerDeclarationSyntax)
                return (propertySyntax as IndexerDeclarationSyntax).ExpressionBody.ToFullString();

            return null;
        }
    }
}
