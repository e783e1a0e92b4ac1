/*
 * Container declaration for a typedef with null attributes; it always records offsets, and its
 * opening and closing text make merge resolution use the body mark.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
   public class TypedefDeclaration : ContainerDeclaration
   {
      public TypedefDeclaration(
         string identifier,
         string alias,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text,
         string endText,
         int startOffset,
         int endOffset)
      : base(identifier, alias, null, leadingComments, trailingComments, locationSpan, text, endText, startOffset, endOffset)
      {
      }
   }
}
