/*
 * Converts a Visual Basic type block parsed by Roslyn into a TypeDeclaration. It collects the
 * name, the kind keyword, attributes, leading and trailing comments, location, header and footer
 * text, modifiers, and the inherited and implemented types. The header runs from the block start
 * to the first member, or to the End statement when there are no members. The footer is the End
 * statement's full text.
 */
using System;
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    static class TypeDeclarationRoslynVB
    {
        internal static TypeDeclaration Build(
            SyntaxTree tree, TypeBlockSyntax typeSyntax)
        {
            string typeName = typeSyntax.BlockStatement.Identifier.ValueText;
            // FullSpan includes the block's leading and trailing trivia, so the location also
            // covers comments and blank lines attached to it.
            LocationSpan location = RoslynCommon.GetLocationSpan(tree, typeSyntax.FullSpan);

            List<AttributeDeclaration> attributes =
                DeclarationRoslynVB.GetAttributeDeclarationList(
                    typeSyntax.BlockStatement.AttributeLists);

            List<string> privateLeadingComments = RoslynCommon.GetLeadingComments(typeSyntax);
            List<string> privateTrailingComments = RoslynCommon.GetTrailingComments(typeSyntax);

            // Example: for a class with members this is the full-span start of the first member,
            // which includes that member's leading trivia. An empty class uses the start of its
            // End Class statement instead.
            int bodyOffset = typeSyntax.Members.Count > 0 ?
                typeSyntax.Members[0].FullSpan.Start :
                typeSyntax.EndBlockStatement.FullSpan.Start;

            string privateHeader = RoslynCommon.GetHeaderFromContainerNode(
                typeSyntax, bodyOffset);

            // The body text stays empty, so the declaration's text is the header alone.
            string privateBody = string.Empty;// not used in the new roslyn-based calculations

            string privateFooter = typeSyntax.EndBlockStatement.ToFullString();

            List<string> modifiers = DeclarationRoslynVB.GetModifiers(
                typeSyntax.BlockStatement.Modifiers);

            List<string> inheritance = GetInheritance(typeSyntax);

            string alias = GetAlias(typeSyntax);

            return new TypeDeclaration(
                typeName,
                alias,
                attributes,
                privateLeadingComments,
                privateTrailingComments,
                location,
                privateHeader + privateBody,
                privateFooter,
                modifiers,
                inheritance);
        }

        /// <summary>
        /// Maps the block kind to its VB keyword; any other TypeBlockSyntax subtype throws
        /// NotSupportedException.
        /// </summary>
        static string GetAlias(TypeBlockSyntax typeSyntax)
        {
            if (typeSyntax is StructureBlockSyntax)
            {
                return "Structure";
            }
            if (typeSyntax is InterfaceBlockSyntax)
            {
                return "Interface";
            }
            if (typeSyntax is ClassBlockSyntax)
            {
                return "Class";
            }
            if (typeSyntax is ModuleBlockSyntax)
            {
                return "Module";
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Inherits types come first, then Implements types, each as its source text. Example:
        /// Inherits Base followed by Implements IA, IB yields Base, IA, IB.
        /// </summary>
        static List<string> GetInheritance(TypeBlockSyntax typeSyntax)
        {
            List<string> result = new List<string>();

            if (!HasInheritance(typeSyntax))
            {
                return result;
            }

            foreach (InheritsStatementSyntax inheritsSyntax in typeSyntax.Inherits)
            {
                AddInheritance(result, inheritsSyntax.Types);
            }
            foreach (ImplementsStatementSyntax implementsSyntax in typeSyntax.Implements)
            {
                AddInheritance(result, implementsSyntax.Types);
            }

            return result;
        }

        /// <summary>
        /// True when there is at least one Inherits or one Implements statement.
        /// </summary>
        static bool HasInheritance(TypeBlockSyntax typeSyntax)
        {
            if (typeSyntax.Inherits.Count == 0)
            {
                return typeSyntax.Implements.Count != 0;
            }

            return true;
        }

        static void AddInheritance(
            List<string> inheritance,
            Microsoft.CodeAnalysis.SeparatedSyntaxList<TypeSyntax> typeSyntaxList)
        {
            foreach (TypeSyntax typeSyntax in typeSyntaxList)
            {
                inheritance.Add(typeSyntax.ToString());
            }
        }
    }
}
