/*
 * Turns a Visual Basic method-like syntax node into a MethodDeclaration for the semantic tree. The
 * header-only Build reads the name, kind label, attributes, comments, return type, modifiers and
 * parameters from a MethodBaseSyntax. The block Build reuses that result for the header, then
 * replaces the span, comments and text with those of the whole block and adds the body text. The
 * three private helpers each switch on the same four statement kinds (Sub New, ordinary Sub or
 * Function, Declare and Operator) and throw NotSupportedException for any other kind, so a new
 * kind must be added to all three.
 */
using System;
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class MethodDeclarationRoslynVB
    {
        internal static MethodDeclaration Build(SyntaxTree tree, MethodBaseSyntax methodBaseSyntax)
        {
            string identifier = GetIdentifier(methodBaseSyntax);
            // The location uses FullSpan, so it includes leading and trailing trivia such as
            // comments and blank lines, matching fullText below.
            LocationSpan location = RoslynCommon.GetLocationSpan(tree, methodBaseSyntax.FullSpan);
            List<AttributeDeclaration> attributeDeclarationList =
                DeclarationRoslynVB.GetAttributeDeclarationList(methodBaseSyntax.AttributeLists);
            List<string> leadingComments = RoslynCommon.GetLeadingComments(methodBaseSyntax);
            List<string> trailingComments = RoslynCommon.GetTrailingComments(methodBaseSyntax);
            string fullText = methodBaseSyntax.ToFullString();
            string alias = GetAlias(methodBaseSyntax);
            string returnType = DeclarationRoslynVB.GetType(GetAsClause(methodBaseSyntax));
            List<string> modfiers = DeclarationRoslynVB.GetModifiers(methodBaseSyntax.Modifiers);
            List<ParameterDeclaration> parameters = DeclarationRoslynVB.GetParameters(
                methodBaseSyntax.ParameterList);

            return new MethodDeclaration(
                identifier,
                alias,
                attributeDeclarationList,
                leadingComments,
                trailingComments,
                location,
                fullText,
                returnType,
                modfiers,
                parameters,
                null, null);
        }

        internal static MethodDeclaration Build(
            SyntaxTree tree, MethodBlockBaseSyntax methodBaseSyntax)
        {
            // Header details come from the block's opening statement; only the span, comments,
            // full text and body are recomputed for the block, so the result runs from the header
            // through End Sub or End Function.
            MethodDeclaration result = Build(tree, methodBaseSyntax.BlockStatement);
            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, methodBaseSyntax.FullSpan);

            List<string> leadingComments = RoslynCommon.GetLeadingComments(methodBaseSyntax);
            List<string> trailingComments = RoslynCommon.GetTrailingComments(methodBaseSyntax);
            string fullText = methodBaseSyntax.ToFullString();
            string body = GetBody(methodBaseSyntax);

            return new MethodDeclaration(result.Identifier, result.Alias,
                result.AttributeDeclarations, leadingComments, trailingComments,
                location, fullText,
                result.ReturnType, result.Modifiers, result.Parameters,
                null, body);
        }

        static string GetIdentifier(MethodBaseSyntax methodBaseSyntax)
        {
            // Sub New has no identifier token of its own, so the keyword text is used as the name.
            if (methodBaseSyntax is SubNewStatementSyntax)
                return "New";

            if (methodBaseSyntax is MethodStatementSyntax)
            {
                MethodStatementSyntax methodStatementSyntax = methodBaseSyntax as MethodStatementSyntax;
                // ToString keeps an escaped name in its brackets, such as [Stop], while the
                // Declare branch below uses ValueText, which drops them.
                return methodStatementSyntax.Identifier.ToString();
            }

            if (methodBaseSyntax is DeclareStatementSyntax)
            {
                DeclareStatementSyntax declareStatementSyntax = methodBaseSyntax as DeclareStatementSyntax;
                return declareStatementSyntax.Identifier.ValueText;
            }

            if (methodBaseSyntax is OperatorStatementSyntax)
            {
                OperatorStatementSyntax operatorStatementSyntax = methodBaseSyntax as OperatorStatementSyntax;
                // The keyword's full string normally carries its trailing space, so an overload of
                // + gets the name "Operator +".
                return operatorStatementSyntax.OperatorKeyword.ToFullString() +
                    operatorStatementSyntax.OperatorToken.ValueText;
            }

            throw new NotSupportedException();
        }

        static string GetAlias(MethodBaseSyntax methodBaseSyntax)
        {
            if (methodBaseSyntax is SubNewStatementSyntax)
                return "Constructor";

            if (methodBaseSyntax is MethodStatementSyntax)
                return "Method";

            if (methodBaseSyntax is DeclareStatementSyntax)
                return "Extern";

            if (methodBaseSyntax is OperatorStatementSyntax)
                return "Operator";

            throw new NotSupportedException();
        }

        static AsClauseSyntax GetAsClause(MethodBaseSyntax methodBaseSyntax)
        {
            // A constructor has no As clause, so null is passed on as the source of the return
            // type.
            if (methodBaseSyntax is SubNewStatementSyntax)
                return null;

            if (methodBaseSyntax is MethodStatementSyntax)
            {
                MethodStatementSyntax methodStatementSyntax = methodBaseSyntax as MethodStatementSyntax;
                return methodStatementSyntax.AsClause;
            }

            if (methodBaseSyntax is DeclareStatementSyntax)
            {
                DeclareStatementSyntax declareStatementSyntax = methodBaseSyntax as DeclareStatementSyntax;
                return declareStatementSyntax.AsClause;
            }

            if (methodBaseSyntax is OperatorStatementSyntax)
            {
                OperatorStatementSyntax operatorStatementSyntax = methodBaseSyntax as OperatorStatementSyntax;
                return operatorStatementSyntax.AsClause;
            }

            throw new NotSupportedException();
        }


        static string GetBody(MethodBlockBaseSyntax methodSyntax)
        {
            // The body is what GetBeginTerminator returns for the header, then the text of the
            // statements in order, then the End statement with its trivia.
            string result = DeclarationRoslynVB.GetBeginTerminator(
                methodSyntax.BlockStatement);

            result += DeclarationRoslynVB.GetStatementsText<StatementSyntax>(methodSyntax.Statements);

            result += methodSyntax.EndBlockStatement.ToFullString();

            return result;
        }
    }
}
