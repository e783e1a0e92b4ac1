/*
 * Builds an EnumDeclaration from a Roslyn enum declaration. Besides the common span, attributes,
 * comments and modifiers, it records the underlying type and a body string. The body is rebuilt
 * from the braces and members with their full trivia, so whitespace and comments inside the braces
 * are kept.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.Parse.CS.Roslyn
{
    internal static class EnumDeclarationRoslynCS
    {
        internal static EnumDeclaration Build(
            SyntaxTree tree, EnumDeclarationSyntax enumSyntax)
        {
            string identifier = enumSyntax.Identifier.ValueText;

            LocationSpan span = RoslynCommon.GetLocationSpan(
                tree, enumSyntax.FullSpan);

            List<AttributeDeclaration> attributeList =
                DeclarationRoslynCS.GetAttributeDeclarationList(
                    enumSyntax.AttributeLists);

            var leadingComments = RoslynCommon.GetLeadingComments(enumSyntax);

            var trailingComments = RoslynCommon.GetTrailingComments(enumSyntax);

            string fullText = enumSyntax.ToFullString();

            string baseType = GetBaseType(enumSyntax);

            List<string> modifiers =
                DeclarationRoslynCS.GetModifiers(enumSyntax.Modifiers);

            string body = GetBody(enumSyntax);

            return new EnumDeclaration(
                identifier, "enum",
                attributeList, leadingComments, trailingComments,
                span, fullText, baseType, modifiers,
                body);
        }

        /// <summary>
        /// Returns null without a base list and the single base text, such as "byte" for "enum E :
        /// byte", when there is one entry; more than one entry throws NotSupportedException.
        /// </summary>
        static string GetBaseType(EnumDeclarationSyntax typeSyntax)
        {
            if (typeSyntax.BaseList == null)
                return null;

            if (typeSyntax.BaseList.Types.Count == 1)
                return typeSyntax.BaseList.Types[0].ToString();

            throw new NotSupportedException();
        }

        static string GetBody(EnumDeclarationSyntax enumSyntax)
        {
            // ToFullString keeps trivia, so comments and line breaks next to the braces survive in
            // the body.
            string text = enumSyntax.OpenBraceToken.ToFullString();

            text += GetEnumMembersText(enumSyntax.Members);

            text += enumSyntax.CloseBraceToken.ToFullString();

            return text;
        }

        static string GetEnumMembersText(
            SeparatedSyntaxList<EnumMemberDeclarationSyntax> enumMembers)
        {
            string enumMemberDeclarations = string.Empty;

            // With no members the body is just the two braces with their trivia.
            if (enumMembers.Count == 0)
                return enumMemberDeclarations;

            // SeparatorCount equals Count - 1, or Count when there is a trailing comma. With a
            // trailing comma the loop already appends the last member; for example, "A, B," gives
            // "A, B,".
            for (int i = 0; i < enumMembers.SeparatorCount; i++)
            {
                enumMemberDeclarations +=
                    enumMembers[i].ToFullString()
                    + enumMembers.GetSeparator(i).ToFullString();
            }

            // Without a trailing comma the loop stops one member short: "A, B" has one separator,
            // so only "A," is appended there and B is added here.
            if (enumMembers.SeparatorCount < enumMembers.Count)
                enumMemberDeclarations += enumMembers.Last().ToFullString();

            return enumMemberDeclarations;
        }
    }
}
