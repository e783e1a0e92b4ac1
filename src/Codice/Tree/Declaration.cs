/*
 * Base node for a parsed source declaration: identifier, alias, raw text, attributes, comments,
 * offsets and a location span. Each constructor takes a fresh id from the shared Sequencer. Text
 * can be fetched with a substitute identifier by cloning through DeclarationCloner and renaming
 * the clone with DeclarationRenamer, leaving this node untouched. Subclasses override the text
 * accessors for merge resolution, and the protected Testing helpers change a property and patch
 * Text by literal replacement so the two stay in step.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Codice.Tree
{
    public class Declaration
    {
        /// <summary>
        /// Assigned from the Sequencer in both constructors, but can be overwritten afterwards.
        /// </summary>
        public long Id { get; set; }
        public string Identifier { get; set; }
        /// <summary>
        /// Changed after construction only through SetAlias.
        /// </summary>
        public string Alias { get; private set; }
        public string Text { get; set; }
        public List<AttributeDeclaration> AttributeDeclarations { get; private set; }
        public List<string> LeadingComments { get; private set; }
        public List<string> TrailingComments { get; private set; }
        /// <summary>
        /// Both offsets stay 0 when the constructor without offsets is used.
        /// </summary>
        public int StartOffset { get; set; }
        public int EndOffset { get; set; }
        public string FileName { get; set; }
        public string FileIdentifier { get; set; }
        public LocationSpan LocationSpan { get; private set; }

        public Declaration(
           string identifier,
           string alias,
           List<AttributeDeclaration> attributes,
           List<string> leadingComments,
           List<string> trailingComments,
           LocationSpan locationSpan,
           string text)
        {
            Id = Sequencer.Get().GeId();
            Identifier = identifier;
            Alias = alias;
            LocationSpan = locationSpan;
            Text = text;
            // Attributes are stored as given and may be null, while null comment lists are
            // replaced with empty lists.
            AttributeDeclarations = attributes;
            LeadingComments = leadingComments ?? new List<string>();
            TrailingComments = trailingComments ?? new List<string>();
        }

        public Declaration(
         string identifier,
         string alias,
         List<AttributeDeclaration> attributes,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text,
         int startOffset,
         int endOffset)
        {
            Id = Sequencer.Get().GeId();
            Identifier = identifier;
            Alias = alias;
            LocationSpan = locationSpan;
            Text = text;
            AttributeDeclarations = attributes;
            LeadingComments = leadingComments ?? new List<string>();
            TrailingComments = trailingComments ?? new List<string>();
            StartOffset = startOffset;
            EndOffset = endOffset;
        }

        public string GetTextWithoutIdentifier()
        {
            // Renames a clone to the empty string, so the text comes out without the name.
            return GetTextWithIdentifier(string.Empty);
        }

        public string GetTextWithIdentifier(string newIdentifier)
        {
            // With no identifier there is nothing to rename, so the text is returned as is.
            if (string.IsNullOrEmpty(Identifier))
            {
                return GetText();
            }

            // The name already matches, so cloning is skipped.
            if (Identifier == newIdentifier)
            {
                return GetText();
            }

            // The rename happens on a clone so this declaration's identifier and text stay
            // unchanged.
            Declaration clonedDeclaration = DeclarationCloner.Clone(this);
            DeclarationRenamer.Rename(clonedDeclaration, newIdentifier);

            return clonedDeclaration.GetText();
        }

        public virtual string GetText()
        {
            return Text;
        }

        public virtual string GetTextForMergeResolution()
        {
            return Text;
        }

        public virtual void SetTextFromMergeResolution(string text)
        {
            Text = text;
        }

        public void SetIdentifier(string identifier)
        {
            // Goes through DeclarationRenamer rather than assigning Identifier, the same route
            // GetTextWithIdentifier takes on its clone.
            DeclarationRenamer.Rename(this, identifier);
        }

        public void SetAlias(string alias)
        {
            Alias = alias;
        }

        protected static void SetAttributeDeclarationsTesting(
            Declaration declaration,
            List<AttributeDeclaration> attributeDeclarations)
        {
            declaration.AttributeDeclarations = attributeDeclarations;
        }

        protected static void SetLeadingCommentsTesting(
            Declaration declaration,
            List<string> leadingComments)
        {
            // The old comments, joined as GetText joins them, are replaced in Text by the new
            // joined comments. This only matches when Text holds them in exactly that
            // space-separated form.
            string currentLeadingComments = GetText(declaration.LeadingComments);
            ReplaceFirstOccurrenceInText(
                declaration,
                currentLeadingComments,
                GetText(leadingComments));

            declaration.LeadingComments = leadingComments;
        }

        protected static void SetTrailingCommentsTesting(
            Declaration declaration,
            List<string> trailingComments)
        {
            // The joined trailing comments are appended at the end of Text; existing trailing
            // comment text stays in place.
            declaration.Text = declaration.Text.Insert(declaration.Text.Length, GetText(trailingComments));
            declaration.TrailingComments = trailingComments;
        }

        /// <summary>
        /// oldStr and newStr are used as literal text, so characters such as "(" or "*" match
        /// themselves. Only the first match is replaced.
        /// </summary>
        protected static void ReplaceFirstOccurrenceInText(Declaration declaration, string oldStr, string newStr)
        {
            Regex regEx = new Regex(Regex.Escape(oldStr));
            // A match evaluator returns newStr verbatim, so "$" sequences in it are not read as
            // substitution patterns. An empty oldStr matches at position 0, so newStr is inserted
            // at the start of Text.
            declaration.Text = regEx.Replace(declaration.Text, m => newStr, 1);
        }

        protected static string GetText(List<string> stringList)
        {
            string joinedString = string.Empty;
            // Null gives an empty string.
            if (stringList == null)
            {
                return joinedString;
            }

            foreach (string commentLine in stringList)
            {
                // Each entry is followed by one space, so ["// a", "// b"] gives "// a // b " with
                // a trailing space, and an empty list gives "".
                joinedString += commentLine;
                joinedString += " ";
            }

            return joinedString;
        }

        public static string BEGIN_SEPARATOR;
        public static List<string> NOT_ALLOWED_MOVE_ALIASES;
        public static List<string> NOT_ALLOWED_RENAME_ALIASES;
    }
}
