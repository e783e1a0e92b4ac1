/*
 * Declaration of a field that adds a type, modifiers and a list of variables declared together,
 * each with an identifier and value. The constructors store the lists as given, with no copying or
 * null checks. Each protected Testing setter changes one property. Only SetModifiersTesting also
 * rewrites Text, so changing Type or Variables that way leaves Text showing the old values.
 */
using System;
using System.Collections.Generic;

namespace Codice.Tree
{
    public class FieldDeclaration : Declaration, IModifiable, ITypable
    {
        public string Type { get; private set; }
        public List<string> Modifiers { get; private set; }
        public List<VariableDeclaration> Variables { get; private set; }

        public FieldDeclaration(
           string identifier,
           string alias,
           List<AttributeDeclaration> attributes,
           List<string> leadingComments,
           List<string> trailingComments,
           LocationSpan locationSpan,
           string text,
           string type,
           List<VariableDeclaration> variables,
           List<string> modifiers
        ) : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text)
        {
            Type = type;
            Variables = variables;
            Modifiers = modifiers;
        }

        public FieldDeclaration(
           string identifier,
           string alias,
           List<AttributeDeclaration> attributes,
           List<string> leadingComments,
           List<string> trailingComments,
           LocationSpan locationSpan,
           string text,
           string type,
           List<VariableDeclaration> variables,
           List<string> modifiers,
           int startOffset,
           int endOffset
        ) : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text, startOffset, endOffset)
        {
            Type = type;
            Variables = variables;
            Modifiers = modifiers;
        }

        protected static void SetModifiersTesting(FieldDeclaration node, List<string> modifiers)
        {
            // The old modifiers, joined with a space after each, are replaced at their first
            // literal occurrence in Text. If they never appear, Text stays as it was while
            // Modifiers still changes.
            ReplaceFirstOccurrenceInText(node, GetText(node.Modifiers), GetText(modifiers));
            node.Modifiers = modifiers;
        }

        protected static void SetTypeTesting(FieldDeclaration node, string type)
        {
            // Text is not updated.
            node.Type = type;
        }

        protected static void SetVariablesTesting(FieldDeclaration node, List<VariableDeclaration> variables)
        {
            // Text is not updated.
            node.Variables = variables;
        }
    }
}
