/*
 * Builds FieldDeclaration entries for Visual Basic field declarations and for event statements.
 * For a field, every name of every declarator becomes a VariableDeclaration carrying its
 * initializer text. The type is read from the first declarator's As clause, and the identifier is
 * all names joined with ", ". An event gets the kind "Event", its own name as identifier, the type
 * from its As clause and no variable list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class FieldDeclarationRoslynVB
    {
        /// <summary>
        /// Put between names when the field identifier is joined.
        /// </summary>
        private const string SEPARATOR = ", ";

        internal static FieldDeclaration Build(
            SyntaxTree tree,
            FieldDeclarationSyntax fieldSyntax)
        {
            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, fieldSyntax.FullSpan);

            var attributes = DeclarationRoslynVB.GetAttributeDeclarationList(fieldSyntax.AttributeLists);
            var leadingComments = RoslynCommon.GetLeadingComments(fieldSyntax);
            var trailingComments = RoslynCommon.GetTrailingComments(fieldSyntax);
            string content = fieldSyntax.ToFullString();

            // Only the first declarator's As clause is read, so in "Dim a As Integer, b As String"
            // the type is "Integer".
            string type = DeclarationRoslynVB.GetType(fieldSyntax.Declarators[0].AsClause);
            var variables = GetVariables(fieldSyntax);
            var modifiers = DeclarationRoslynVB.GetModifiers(fieldSyntax.Modifiers);
            string identifier = GetConcatenatedVariables(variables);

            return new FieldDeclaration(
                identifier,
                "Field",
                attributes,
                leadingComments,
                trailingComments,
                location,
                content,
                type,
                variables,
                modifiers);
        }

        internal static FieldDeclaration Build(
            SyntaxTree tree,
            EventStatementSyntax eventStatementSyntax)
        {
            LocationSpan location = RoslynCommon.GetLocationSpan(
                tree, eventStatementSyntax.FullSpan);

            var attributes = DeclarationRoslynVB.GetAttributeDeclarationList(eventStatementSyntax.AttributeLists);
            var leadingComments = RoslynCommon.GetLeadingComments(eventStatementSyntax);
            var trailingComments = RoslynCommon.GetTrailingComments(eventStatementSyntax);
            string content = eventStatementSyntax.ToFullString();

            string type = DeclarationRoslynVB.GetType(eventStatementSyntax.AsClause);

            // Events carry no variable list, so null is passed instead of an empty list.
            List<VariableDeclaration> variables = null;
            var modifiers = DeclarationRoslynVB.GetModifiers(eventStatementSyntax.Modifiers);
            string identifier = eventStatementSyntax.Identifier.ValueText;

            return new FieldDeclaration(
                identifier,
                "Event",
                attributes,
                leadingComments,
                trailingComments,
                location,
                content,
                type,
                variables,
                modifiers);
        }

        private static List<VariableDeclaration>
            GetVariables(FieldDeclarationSyntax entity)
        {
            List<VariableDeclaration> variables = new List<VariableDeclaration>();

            foreach (var fieldDeclaration in entity.Declarators)
            {
                // Every name of each declarator is used, so in "Dim a, b As Integer" both
                // "a" and "b" are recorded.
                string variableValue = GetValue(fieldDeclaration.Initializer);

                // Each name of the declarator gets the same initializer text, which is null when
                // there is no "= value".
                foreach (var name in fieldDeclaration.Names)
                    variables.Add(new VariableDeclaration(name.Identifier.ValueText, variableValue));
            }

            return variables;
        }

        private static string GetValue(EqualsValueSyntax equalsValueSyntax)
        {
            if (equalsValueSyntax == null)
                return null;

            // Value excludes the "=" token, so "= 5" gives "5".
            return equalsValueSyntax.Value.ToString();
        }

        /// <summary>
        /// Needs at least one variable, because the last separator is cut off in every case.
        /// </summary>
        private static string GetConcatenatedVariables(
            List<VariableDeclaration> variables)
        {
            StringBuilder identifiers = new StringBuilder();

            foreach (VariableDeclaration variable in variables)
                identifiers.Append(variable.Identifier + SEPARATOR);

            // For variables a and b the builder holds "a, b, ", and removing the last two
            // characters leaves "a, b".
            identifiers.Remove(
                identifiers.Length - SEPARATOR.Length,
                SEPARATOR.Length);

            return identifiers.ToString();
        }
    }
}
