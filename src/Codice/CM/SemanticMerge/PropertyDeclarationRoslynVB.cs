/*
 * Builds PropertyDeclaration nodes for Visual Basic properties and custom events. A bare Property
 * statement yields header data only, with a null body. A Property block reuses that result and
 * swaps in the block's span, comments, full text and a body made from its accessors. A Custom
 * Event block is also mapped to a PropertyDeclaration: header data is read from its Event
 * statement, and its AddHandler, RemoveHandler and RaiseEvent blocks become the body.
 */
using System;
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class PropertyDeclarationRoslynVB
    {
        internal static PropertyDeclaration Build(
            SyntaxTree tree, PropertyStatementSyntax propertyStatementSyntax)
        {
            // ValueText gives the name without the brackets of an escaped identifier, so [Text]
            // and Text yield the same identifier.
            string identifier = propertyStatementSyntax.Identifier.ValueText;
            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, propertyStatementSyntax.FullSpan);
            List<AttributeDeclaration> attributeDeclarationList =
                DeclarationRoslynVB.GetAttributeDeclarationList(propertyStatementSyntax.AttributeLists);
            List<string> leadingComments = RoslynCommon.GetLeadingComments(propertyStatementSyntax);
            List<string> trailingComments = RoslynCommon.GetTrailingComments(propertyStatementSyntax);
            string fullText = propertyStatementSyntax.ToFullString();
            string dataType = DeclarationRoslynVB.GetType(propertyStatementSyntax.AsClause);
            List<string> modifiers = DeclarationRoslynVB.GetModifiers(propertyStatementSyntax.Modifiers);
            string alias = GetAlias(propertyStatementSyntax);

            return new PropertyDeclaration(
                identifier,
                alias,
                attributeDeclarationList,
                leadingComments,
                trailingComments,
                location,
                fullText,
                dataType,
                null,
                modifiers);
        }

        internal static PropertyDeclaration Build(
            SyntaxTree tree, PropertyBlockSyntax propertySyntax)
        {
            // The header fields come from the Property statement; the location, comments and full
            // text are taken again from the whole block so they run through End Property.
            PropertyDeclaration result = Build(tree, propertySyntax.PropertyStatement);
            LocationSpan location = RoslynCommon.GetLocationSpan(tree, propertySyntax.FullSpan);

            List<string> leadingComments = RoslynCommon.GetLeadingComments(propertySyntax);
            List<string> trailingComments = RoslynCommon.GetTrailingComments(propertySyntax);
            string fullText = propertySyntax.ToFullString();
            string body = GetBody(propertySyntax);

            return new PropertyDeclaration(
                result.Identifier,
                result.Alias,
                result.AttributeDeclarations,
                leadingComments,
                trailingComments,
                location,
                fullText,
                result.Type,
                body,
                result.Modifiers);
        }

        internal static PropertyDeclaration Build(SyntaxTree tree, EventBlockSyntax eventBlockSyntax)
        {
            // All header data is read from the Event statement inside the block, but span,
            // comments and text cover the whole block up to End Event.
            string identifier = eventBlockSyntax.EventStatement.Identifier.ValueText;
            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, eventBlockSyntax.FullSpan);
            List<AttributeDeclaration> attributeDeclarationList =
                DeclarationRoslynVB.GetAttributeDeclarationList(eventBlockSyntax.EventStatement.AttributeLists);
            List<string> leadingComments = RoslynCommon.GetLeadingComments(eventBlockSyntax);
            List<string> trailingComments = RoslynCommon.GetTrailingComments(eventBlockSyntax);
            string fullText = eventBlockSyntax.ToFullString();
            string dataType = DeclarationRoslynVB.GetType(eventBlockSyntax.EventStatement.AsClause);
            List<string> modifiers = DeclarationRoslynVB.GetModifiers(eventBlockSyntax.EventStatement.Modifiers);
            string alias = GetAlias(eventBlockSyntax.EventStatement);
            string body = GetBody(eventBlockSyntax);

            return new PropertyDeclaration(
                identifier,
                alias,
                attributeDeclarationList,
                leadingComments,
                trailingComments,
                location,
                fullText,
                dataType,
                body,
                modifiers);
        }

        static string GetAlias(DeclarationStatementSyntax declarationSyntax)
        {
            // An Event statement is labelled before the cast below, because that as-cast yields
            // null for it.
            if (declarationSyntax is EventStatementSyntax)
                return "Event Property";

            PropertyStatementSyntax propertySyntax = declarationSyntax as PropertyStatementSyntax;

            // A property that declares parameters, such as Item(index As Integer), gets the label
            // "Indexer Property"; one with an empty parameter list is a plain "Property".
            if (DeclarationRoslynVB.GetParameters(propertySyntax.ParameterList).Count > 0)
                return "Indexer Property";

            return "Property";
        }

        static string GetBody(PropertyBlockSyntax propertySyntax)
        {
            // The body is what GetBeginTerminator returns for the header, then each Get or Set
            // accessor block's text in order, then End Property with its trivia.
            string result = DeclarationRoslynVB.GetBeginTerminator(
                propertySyntax.PropertyStatement);

            result += DeclarationRoslynVB.GetStatementsText<AccessorBlockSyntax>(propertySyntax.Accessors);

            result += propertySyntax.EndPropertyStatement.ToFullString();

            return result;
        }

        static string GetBody(EventBlockSyntax eventBlockSyntax)
        {
            // Assembled like the property body, from the AddHandler, RemoveHandler and RaiseEvent
            // blocks followed by End Event.
            string result = DeclarationRoslynVB.GetBeginTerminator(
                eventBlockSyntax.EventStatement);

            result += DeclarationRoslynVB.GetStatementsText<AccessorBlockSyntax>(eventBlockSyntax.Accessors);

            result += eventBlockSyntax.EndEventStatement.ToFullString();

            return result;
        }
    }
}
