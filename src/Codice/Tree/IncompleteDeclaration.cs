/*
 * Declaration kind that adds no data of its own. Its two constructors forward to the matching base
 * constructors, and the second also records start and end offsets.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
   public class IncompleteDeclaration : Declaration
   {
      public IncompleteDeclaration(
         string identifier,
         string alias,
         List<AttributeDeclaration> attributes,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text)
      : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text)
      {
      }
      /// <summary>
      /// Same as the first constructor but also stores the start and end offsets; with the first
      /// one they stay 0.
      /// </summary>
      public IncompleteDeclaration(
         string identifier,
         string alias,
         List<AttributeDeclaration> attributes,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text,
         int startOffset,
         int endOffset)
      : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text, startOffset, endOffset)
      {
      }
   }
}
