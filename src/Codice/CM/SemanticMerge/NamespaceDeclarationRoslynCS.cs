/*
 * Converts a block or file-scoped namespace into a NamespaceDeclaration. The container text is
 * split into a header, meaning everything up to and including the token that opens the body, and
 * an end text holding what closes it. The member declarations in between are handled separately.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class NamespaceDeclarationRoslynCS
    {
        internal static NamespaceDeclaration Build(
            SyntaxTree tree,
            BaseNamespaceDeclarationSyntax namespaceSyntax)
        {
            // The name comes from the syntax's Name node after the cleanup done by
            // GetNamespaceIdentifier.
            string identifier = GetNamespaceIdentifier(namespaceSyntax.Name);

            LocationSpan locationSpan = RoslynCommon.GetLocationSpan(
                tree, namespaceSyntax.FullSpan);

            // No attributes are collected for namespaces, so the attribute list passed on is null.
            var attributeList = default(System.Collections.Generic.List<AttributeDeclaration>);
            var prevComment = RoslynCommon.GetLeadingComments(namespaceSyntax);
            var nextcomment = RoslynCommon.GetTrailingComments(namespaceSyntax);

            // A file-scoped namespace has no braces: its semicolon opens the body and nothing
            // closes it.
            NamespaceDeclarationSyntax blockSyntax = namespaceSyntax as NamespaceDeclarationSyntax;
            SyntaxToken beginToken = blockSyntax != null ? blockSyntax.OpenBraceToken :
                ((FileScopedNamespaceDeclarationSyntax)namespaceSyntax).SemicolonToken;

            // Header text runs up to the open brace or semicolon, which is appended separately as
            // beginBodyToken.
            string header = RoslynCommon.GetHeaderFromContainerNode(
                namespaceSyntax,
                beginToken.FullSpan.Start);

            string beginBodyToken = beginToken.ToFullString();
            // For a block namespace, the end text is the close brace followed by the optional
            // semicolon; a missing semicolon contributes an empty string. A file-scoped namespace
            // gets an empty end text.
            string endBodyToken = blockSyntax == null ? string.Empty :
                blockSyntax.CloseBraceToken.ToFullString() + blockSyntax.SemicolonToken.ToFullString();
            return new NamespaceDeclaration(
                identifier, "namespace", attributeList, prevComment, nextcomment,
                locationSpan, header + beginBodyToken, endBodyToken);
        }

        /// <summary>
        /// Text from the first '/' onward is dropped, line breaks are removed and the result is
        /// trimmed; for example, name text "A.\r\nB" becomes "A.B".
        /// </summary>
        static string GetNamespaceIdentifier(NameSyntax name)
        {
            return name.ToString().
                Split('/')[0].
                Replace("\r", "").
                Replace("\n", "").
                Trim();
        }
    }
}
