/*
 * Converts each concrete method-like Roslyn syntax node into a MethodDeclaration with a kind
 * label: "method", "constructor", "destructor", "operator" or "conversion operator". Build
 * dispatches on the node's runtime type to one builder per kind. Every builder collects the same
 * pieces: the full-span location, attributes, leading and trailing comments, full text, modifiers,
 * parameters and block body. The builders differ only in identifier, alias (return or target type)
 * and initializer text. Only regular methods also pass their trimmed span offsets to the
 * declaration.
 */
using System;
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;
using Codice.CM.SemanticMerge.Parse.CS.Roslyn;

namespace Codice.CM.SemanticMerge
{
    internal static class MethodDeclarationRoslynCS
    {
        /// <summary>
        /// Each subtype is tested by exact type and routed to its builder; the five subtypes are
        /// distinct, so the order of the checks does not change the result.
        /// </summary>
        internal static MethodDeclaration Build(
            SyntaxTree tree,
            BaseMethodDeclarationSyntax methodSyntax)
        {
            if (methodSyntax is MethodDeclarationSyntax)
            {
                return GetRegularMethodNode(
                    tree,
                    methodSyntax as MethodDeclarationSyntax);
            }

            if (methodSyntax is DestructorDeclarationSyntax)
            {
                return GetDestructorNode(
                    tree,
                    methodSyntax as DestructorDeclarationSyntax);
            }

            if (methodSyntax is ConstructorDeclarationSyntax)
            {
                return GetConstructorNode(
                    tree,
                    methodSyntax as ConstructorDeclarationSyntax);
            }

            if (methodSyntax is OperatorDeclarationSyntax)
            {
                return GetOperatorNode(
                    tree,
                    methodSyntax as OperatorDeclarationSyntax);
            }

            if (methodSyntax is ConversionOperatorDeclarationSyntax)
            {
                return GetConversionOperatorNode(
                    tree,
                    methodSyntax as ConversionOperatorDeclarationSyntax);
            }

            // Any other subtype of BaseMethodDeclarationSyntax ends here with
            // NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Regular methods use the return type as alias and never have an initializer.
        /// </summary>
        static MethodDeclaration GetRegularMethodNode(
            SyntaxTree tree,
            MethodDeclarationSyntax methodSyntax)
        {
            string identifier = methodSyntax.Identifier.ValueText;

            LocationSpan locationSpan = RoslynCommon.GetLocationSpan(
                tree, methodSyntax.FullSpan);

            List<AttributeDeclaration> attributeList = DeclarationRoslynCS.GetAttributeDeclarationList(
                methodSyntax.AttributeLists);

            List<string> prevComment = RoslynCommon.GetLeadingComments(
                methodSyntax);

            List<string> nextComment = RoslynCommon.GetTrailingComments(
                methodSyntax);

            // ToFullString includes the leading and trailing trivia, so body matches the FullSpan
            // used for locationSpan.
            string body = methodSyntax.ToFullString();

            // ToString omits the outer trivia, so a return type written as "List<int> " yields
            // "List<int>".
            string alias = methodSyntax.ReturnType.ToString();

            List<string> modifiers = DeclarationRoslynCS.GetModifiers(
                methodSyntax.Modifiers);

            List<ParameterDeclaration> parameters = DeclarationRoslynCS.GetParameters(
                methodSyntax.ParameterList);

            // An expression-bodied method such as "int F() => 1;" has no block Body, so
            // functionBody stays null.
            string functionBody = methodSyntax.Body != null ?
                methodSyntax.Body.ToFullString() :
                null;

            string initializerBody = null;

            // Unlike the other builders, this one passes Span.Start and Span.End, offsets that
            // exclude the leading and trailing trivia counted in locationSpan.
            return new MethodDeclaration(
                identifier, "method",attributeList,prevComment,nextComment,
                locationSpan, body, alias, modifiers, parameters,
                initializerBody, functionBody,
                methodSyntax.Span.Start, methodSyntax.Span.End);
        }

        /// <summary>
        /// Constructors have no return type, so alias stays null, and they are the only kind that
        /// can carry initializer text.
        /// </summary>
        static MethodDeclaration GetConstructorNode(
            SyntaxTree tree,
            ConstructorDeclarationSyntax methodSyntax)
        {
            string identifier = methodSyntax.Identifier.ValueText;

            LocationSpan locationSpan = RoslynCommon.GetLocationSpan(
                tree, methodSyntax.FullSpan);

            List<AttributeDeclaration> attributeList = DeclarationRoslynCS.GetAttributeDeclarationList(
                methodSyntax.AttributeLists);
           
            List<string> prevComment = RoslynCommon.GetLeadingComments(
                methodSyntax);

            List<string> nextComment = RoslynCommon.GetTrailingComments(
                methodSyntax);

            string body = methodSyntax.ToFullString();

            List<string> modifiers = DeclarationRoslynCS.GetModifiers(
                methodSyntax.Modifiers);

            List<ParameterDeclaration> parameters = DeclarationRoslynCS.GetParameters(
                methodSyntax.ParameterList);

            string functionBody = methodSyntax.Body != null ?
                methodSyntax.Body.ToFullString() :
                null;

            string initializerBody = null;
            // The initializer exists only when the constructor chains with ": base(...)" or ":
            // this(...)".
            if (methodSyntax.Initializer != null)
			{
				// Only "\r\n" pairs are removed, so ": base(x)\r\n" becomes ": base(x)", while a
				// lone "\n" line ending is kept.
				initializerBody = 
                    methodSyntax.Initializer.ToFullString().Replace("\r\n", "");
			}

            string alias = null;

            return new MethodDeclaration(
                identifier, "constructor", attributeList, prevComment, nextComment,
                locationSpan, body, alias, modifiers, parameters,
                initializerBody, functionBody);
        }

        /// <summary>
        /// Destructors take no alias and no initializer; their parameter list is taken as written,
        /// normally empty.
        /// </summary>
        static MethodDeclaration GetDestructorNode(
            SyntaxTree tree,
            DestructorDeclarationSyntax methodSyntax)
        {
            string identifier = methodSyntax.Identifier.ValueText;

            LocationSpan locationSpan = RoslynCommon.GetLocationSpan(
                tree, methodSyntax.FullSpan);

            List<AttributeDeclaration> attributeList = DeclarationRoslynCS.GetAttributeDeclarationList(
                methodSyntax.AttributeLists);

            List<string> prevComment = RoslynCommon.GetLeadingComments(
                methodSyntax);

            List<string> nextComment = RoslynCommon.GetTrailingComments(
                methodSyntax);

            string body = methodSyntax.ToFullString();

            List<string> modifiers = DeclarationRoslynCS.GetModifiers(
                methodSyntax.Modifiers);

            List<ParameterDeclaration> parameters = DeclarationRoslynCS.GetParameters(
                methodSyntax.ParameterList);

            string functionBody = methodSyntax.Body != null ?
                methodSyntax.Body.ToFullString() :
                null;

            string initializerBody = null;

            string alias = null;

            return new MethodDeclaration(
                identifier, "destructor",
                attributeList, prevComment, nextComment,
                locationSpan, body, alias, modifiers, parameters,
                initializerBody, functionBody);
        }

        /// <summary>
        /// Operators use their return type as alias, like regular methods, but build their
        /// identifier from the operator keyword and symbol.
        /// </summary>
        static MethodDeclaration GetOperatorNode(
            SyntaxTree tree,
            OperatorDeclarationSyntax methodSyntax)
        {
            string identifier = GetOperatorNodeIdentifier(methodSyntax);

            LocationSpan locationSpan = RoslynCommon.GetLocationSpan(
                tree, methodSyntax.FullSpan);

            List<AttributeDeclaration> attributeList = DeclarationRoslynCS.GetAttributeDeclarationList(
                methodSyntax.AttributeLists);

            List<string> prevComment = RoslynCommon.GetLeadingComments(
                methodSyntax);

            List<string> nextComment = RoslynCommon.GetTrailingComments(
                methodSyntax);

            string body = methodSyntax.ToFullString();

            string alias = methodSyntax.ReturnType.ToString();

            List<string> modifiers = DeclarationRoslynCS.GetModifiers(
                methodSyntax.Modifiers);

            List<ParameterDeclaration> parameters = DeclarationRoslynCS.GetParameters(
                methodSyntax.ParameterList);

            string functionBody = methodSyntax.Body != null ?
                methodSyntax.Body.ToFullString() :
                null;

            string initializerBody = null;

            return new MethodDeclaration(
                identifier, "operator",
                attributeList, prevComment, nextComment,
                locationSpan, body, alias, modifiers, parameters,
                initializerBody, functionBody);
        }

        /// <summary>
        /// OperatorKeyword.ToFullString keeps the keyword's trivia, so the identifier follows the
        /// source spacing: "operator +" gives "operator +", but "operator+" gives "operator+".
        /// </summary>
        static string GetOperatorNodeIdentifier(
            OperatorDeclarationSyntax methodSyntax)
        {
            return
                methodSyntax.OperatorKeyword.ToFullString() +
                methodSyntax.OperatorToken.ValueText;
        }

        /// <summary>
        /// Conversion operators get an empty identifier; the only distinguishing text is the target
        /// type stored as alias.
        /// </summary>
        static MethodDeclaration GetConversionOperatorNode(
            SyntaxTree tree,
            ConversionOperatorDeclarationSyntax methodSyntax)
        {
            string identifier = "";//operator is not supported

            LocationSpan locationSpan = RoslynCommon.GetLocationSpan(
                tree, methodSyntax.FullSpan);

            List<AttributeDeclaration> attributeList = DeclarationRoslynCS.GetAttributeDeclarationList(
                methodSyntax.AttributeLists);

            List<string> prevComment = RoslynCommon.GetLeadingComments(
                methodSyntax);

            List<string> nextComment = RoslynCommon.GetTrailingComments(
                methodSyntax);

            string body = methodSyntax.ToFullString();

            // For "public static implicit operator int(Foo f)", Type is "int", so the alias is
            // "int".
            string alias = methodSyntax.Type.ToString();

            List<string> modifiers = DeclarationRoslynCS.GetModifiers(
                methodSyntax.Modifiers);

            List<ParameterDeclaration> parameters = DeclarationRoslynCS.GetParameters(
                methodSyntax.ParameterList);

            string functionBody = methodSyntax.Body != null ?
                methodSyntax.Body.ToFullString() :
                null;

            string initializerBody = null;

            return new MethodDeclaration(
                identifier, "conversion operator",
                attributeList, prevComment, nextComment,
                locationSpan, body, alias, modifiers, parameters,
                initializerBody, functionBody);
        }
    }
}
