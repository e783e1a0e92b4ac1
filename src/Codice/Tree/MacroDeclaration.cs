/*
 * Declaration of a macro that adds its replacement text. It has only the constructor that records
 * start and end offsets, and Replacement cannot change after construction.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
    public class MacroDeclaration : Declaration
    {
        public string Replacement { get; private set; }

        public MacroDeclaration(
           string identifier,
           string alias,
           List<AttributeDeclaration> attributes,
           List<string> leadingComments,
           List<string> trailingComments,
           LocationSpan locationSpan,
           string text,
           string replacement,
           int startOffset,
           int endOffset)
        : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text, startOffset, endOffset)
        {
            Replacement = replacement;
        }
    }
}
