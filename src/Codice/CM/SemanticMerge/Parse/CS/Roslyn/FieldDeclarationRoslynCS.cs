/*
 * Turns a Roslyn field or event-field declaration into a FieldDeclaration. Build gathers the span,
 * attributes, comments and full text through RoslynCommon and DeclarationRoslynCS. It then reads
 * the declared type, which all declarators share, and one VariableDeclaration per declarator, and
 * joins the declarator names into the identifier. A statement declaring several variables
 * therefore becomes one declaration whose identifier lists every name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.Parse.CS.Roslyn
{
    internal static partial class FieldDeclarationRoslynCS
    {
        internal static FieldDeclaration Build(
            SyntaxTree tree, BaseFieldDeclarationSyntax fieldSyntax)
        {
            LocationSpan span = RoslynCommon.GetLocationSpan(
                tree, fieldSyntax.FullSpan);

            List<AttributeDeclaration> attributeList =
                DeclarationRoslynCS.GetAttributeDeclarationList(
                    fieldSyntax.AttributeLists);

            var leadingComments = RoslynCommon.GetLeadingComments(fieldSyntax);

            var trailingComments = RoslynCommon.GetTrailingComments(fieldSyntax);

            string fullText = fieldSyntax.ToFullString();

            // Event fields are labeled "event" and everything else "field".
            string alias = GetAlias(fieldSyntax);

            // One type applies to all declarators, for example "int" in "int a, b;".
            string type = GetVariableList(fieldSyntax).Type.ToString();

            List<VariableDeclaration> variables = GetVariables(fieldSyntax);

            List<string> modifiers =
                DeclarationRoslynCS.GetModifiers(fieldSyntax.Modifiers);

            // The declarator names are joined by ", ", so "int a = 1, b;" gives the identifier "a,
            // b".
            string identifier = GetConcatenatedVariables(variables);

            return new FieldDeclaration(
                identifier, alias,
                attributeList, leadingComments, trailingComments,
                span, fullText,
                type, variables, modifiers);
        }

        static string GetAlias(BaseFieldDeclarationSyntax entity)
        {
            if (entity is EventFieldDeclarationSyntax)
                return "event";

            return "field";
        }

        static List<VariableDeclaration> GetVariables(BaseFieldDeclarationSyntax entity)
        {
            VariableDeclarationSyntax list = GetVariableList(entity);

            var result = new List<VariableDeclaration>();

            foreach (VariableDeclaratorSyntax variable in list.Variables)
            {
                string identifier = variable.Identifier.ValueText;
                // The value is the initializer text without the equals sign, for example "1" for
                // "a = 1", or null when there is no initializer.
                string value = GetValue(variable.Initializer);

                result.Add(new VariableDeclaration(identifier, value));
            }

            return result;
        }

        static string GetValue(EqualsValueClauseSyntax equalsValueClauseSyntax)
        {
            if (equalsValueClauseSyntax == null)
                return null;

            return equalsValueClauseSyntax.Value.ToString();
        }

        static string GetConcatenatedVariables(List<VariableDeclaration> variables)
        {
            StringBuilder concatenatedVariables = new StringBuilder();

            foreach (VariableDeclaration variable in variables)
            {
                concatenatedVariables.Append(variable.Identifier + SEPARATOR);
            }

            // Drops the separator after the last name, so "a, b, " becomes "a, b".
            concatenatedVariables.Remove(
                concatenatedVariables.Length - SEPARATOR.Length, SEPARATOR.Length);

            return concatenatedVariables.ToString();
        }

        const string SEPARATOR = ", ";

        static VariableDeclarationSyntax GetVariableList(BaseFieldDeclarationSyntax entity)
        {
            return entity.Declaration;
        }
    }
}
