/*
 * Declaration of an enum that adds modifiers, an underlying type and the body text to the base
 * fields. Only subclasses can set Modifiers and Type, while Body is publicly settable. Both
 * constructors pass the shared fields to the base, and the longer one also records start and end
 * offsets.
 */
using System;
using System.Collections.Generic;

namespace Codice.Tree
{
    public class EnumDeclaration : Declaration, IBodyDeclaration, IModifiable, ITypable
    {
        public List<string> Modifiers { get; protected set; }
        public string Type { get; protected set; }
        /// <summary>
        /// Kept separately from Text; assigning it does not rewrite Text.
        /// </summary>
        public string Body { get; set; }

        public EnumDeclaration(
           string identifier,
           string alias,
           List<AttributeDeclaration> attributes,
           List<string> leadingComments,
           List<string> trailingComments,
           LocationSpan locationSpan,
           string text,
           string type,
           List<string> modifiers,
           string body)
           : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text)
        {
            Modifiers = modifiers;
            Type = type;
            Body = body;
        }

        public EnumDeclaration(
           string identifier,
           string alias,
           List<AttributeDeclaration> attributes,
           List<string> leadingComments,
           List<string> trailingComments,
           LocationSpan locationSpan,
           string text,
           string type,
           List<string> modifiers,
           string body,
           int startOffset,
           int endOffset)
           : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text, startOffset, endOffset)
        {
            Modifiers = modifiers;
            Type = type;
            Body = body;
        }
    }
}
