/*
 * Container declaration for a namespace that adds nothing to ContainerDeclaration, so merge
 * resolution uses the same body mark. Its two constructors forward the opening and closing text,
 * and the second also records start and end offsets.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
   public class NamespaceDeclaration : ContainerDeclaration
   {
      public NamespaceDeclaration(
         string identifier,
         string alias,
         List<AttributeDeclaration> attributes,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text,
         string endText)
         : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text, endText)
      {
      }
      /// <summary>
      /// Same as the first constructor but also stores the offsets; with the first one they stay 0.
      /// </summary>
      public NamespaceDeclaration(
         string identifier,
         string alias,
         List<AttributeDeclaration> attributes,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text,
         string endText,
         int startOffset,
         int endOffset)
      : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text, endText, startOffset, endOffset)
      {
      }
   }
}
