/*
 * Builds the TypeDeclaration for a class, struct or interface from its Roslyn syntax node. It
 * captures the name, location, attributes, surrounding comments, header text with the opening
 * brace, closing text, modifiers, base types and a kind alias.
 */
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.LogWrapper;
using Codice.Tree;
using Codice.CM.SemanticMerge.Parse.CS.Roslyn;

namespace Codice.CM.SemanticMerge
{
    static class TypeDeclarationRoslynCS
    {
        internal static TypeDeclaration Build(
            SyntaxTree tree,
            TypeDeclarationSyntax typeSyntax)
        {
            // ValueText drops a verbatim @, so @event is named event.
            string typeName = typeSyntax.Identifier.ValueText;

            // FullSpan includes leading and trailing trivia, so the location also covers comments
            // and whitespace around the type.
            LocationSpan locationSpan = RoslynCommon.GetLocationSpan(
                tree, typeSyntax.FullSpan);

            List<AttributeDeclaration> attributeList = DeclarationRoslynCS.
                GetAttributeDeclarationList(typeSyntax.AttributeLists);

            List<string> leadingComments =
                RoslynCommon.GetLeadingComments(typeSyntax);
            List<string> trailingComments =
                RoslynCommon.GetTrailingComments(typeSyntax);

            // Header text ends where the open brace's trivia begins; appending the brace's full
            // string below yields everything up to and including '{'.
            string header = RoslynCommon.GetHeaderFromContainerNode(
                typeSyntax, typeSyntax.OpenBraceToken.FullSpan.Start);

            string beginSeparator = typeSyntax.OpenBraceToken.ToFullString();
            // A missing SemicolonToken gives an empty string, so without a trailing ';' this is
            // just '}' with its trivia.
            string endSeparator = typeSyntax.CloseBraceToken.ToFullString()
                + typeSyntax.SemicolonToken.ToFullString();

            List<string> modifiers = DeclarationRoslynCS.GetModifiers(typeSyntax.Modifiers);

            List<string> inheritance = GetInheritance(typeSyntax);

            string alias = GetAlias(typeSyntax);

            return new TypeDeclaration(
                typeName, alias,
                attributeList,
                leadingComments, trailingComments,
                locationSpan,
                header + beginSeparator, endSeparator,
                modifiers, inheritance);
        }

        /// <summary>
        /// Base types as written, e.g. "class A : B, IC&lt;T&gt;" gives ["B", "IC&lt;T&gt;"]; with
        /// no base list the result is an empty list, never null.
        /// </summary>
        static List<string> GetInheritance(TypeDeclarationSyntax typeSyntax)
        {
            List<string> inheritance = new List<string>();

            if (typeSyntax.BaseList == null)
                return inheritance;

            foreach (BaseTypeSyntax baseType in typeSyntax.BaseList.Types)
            {
                inheritance.Add(baseType.ToString());
            }

            return inheritance;
        }

        /// <summary>
        /// Any other TypeDeclarationSyntax throws NotSupportedException, which
        /// RoslynSyntaxTreeParserCS.Parse catches, returning null for the file.
        /// </summary>
        static string GetAlias(TypeDeclarationSyntax typeSyntax)
        {
            if (typeSyntax is InterfaceDeclarationSyntax)
                return "interface";

            if (typeSyntax is StructDeclarationSyntax)
                return "struct";

            if (typeSyntax is ClassDeclarationSyntax)
                return "class";

            throw new System.NotSupportedException();
        }
    }
}
