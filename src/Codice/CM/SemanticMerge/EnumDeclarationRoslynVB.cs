/*
 * Builds an EnumDeclaration from a Visual Basic Enum block. The name, attributes and modifiers are
 * read from the block's Enum statement and the underlying type from its As clause. The body is
 * rebuilt as text from the trailing trivia of the Enum line, every member with its trivia, and the
 * End Enum line.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class EnumDeclarationRoslynVB
    {
        internal static EnumDeclaration Build(
            SyntaxTree tree,
            EnumBlockSyntax enumSyntax)
        {
            string identifier = enumSyntax.EnumStatement.Identifier.ValueText;

            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, enumSyntax.FullSpan);

            var attributes = DeclarationRoslynVB.GetAttributeDeclarationList(enumSyntax.EnumStatement.AttributeLists);
            var leadingComments = RoslynCommon.GetLeadingComments(enumSyntax);
            var trailingComments = RoslynCommon.GetTrailingComments(enumSyntax);
            string content = enumSyntax.ToFullString();

            var modifiers = DeclarationRoslynVB.GetModifiers(enumSyntax.EnumStatement.Modifiers);
            // Null when no "As" type is written after the enum name.
            string type = DeclarationRoslynVB.GetType(enumSyntax.EnumStatement.UnderlyingType);
            string body = GetBody(enumSyntax);

            return new EnumDeclaration(
                identifier,
                "Enum",
                attributes,
                leadingComments,
                trailingComments,
                location,
                content,
                type,
                modifiers,
                body);
        }

        /// <summary>
        /// The three pieces are appended in source order, so the result is the block's text from
        /// just after the Enum line's tokens through End Enum and its trailing trivia.
        /// </summary>
        static string GetBody(EnumBlockSyntax enumSyntax)
        {
            string body = DeclarationRoslynVB.GetBeginTerminator(enumSyntax.EnumStatement);

            body += DeclarationRoslynVB.GetStatementsText<StatementSyntax>(enumSyntax.Members);

            body += enumSyntax.EndEnumStatement.ToFullString();

            return body;
        }
    }
}
