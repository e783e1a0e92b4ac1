/*
 * Declaration split into opening text and closing text, whose full text is the two joined. For
 * merge conflict resolution the text is shown with a fixed body-mark line between the two parts.
 * The edited result is split back at that mark, so the mark has to survive the edit. IsContainer
 * is a plain type test.
 */
using System;
using System.Collections.Generic;

namespace Codice.Tree
{
   public class ContainerDeclaration : Declaration
   {
      public string BeginText
      {
         get; set;
      }

      public string EndText
      {
         get; set;
      }

      public ContainerDeclaration(
         string identifier,
         string alias,
         List<AttributeDeclaration> attributes,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text,
         string endText)
         : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text)
      {
         EndText = endText;
      }

      public ContainerDeclaration(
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
         : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text, startOffset, endOffset)
      {
         EndText = endText;
      }

      /// <summary>
      /// Only the container's own opening and closing text is returned; nothing between them is
      /// added here.
      /// </summary>
      public override string GetText()
      {
         return Text + EndText;
      }

      public override string GetTextForMergeResolution()
      {
         // Example: Text "class A {" and EndText "}" give "class A {", then the mark line, then
         // "}".
         return Text + GetBodyMark() + EndText; 
      }

      public static string GetBodyMark()
      {
         // Ends with the platform newline, so text whose line breaks differ from the platform's
         // will not contain a match for the mark.
         return "<BODY> (do not delete this line)" + Environment.NewLine;
      }

      public override void SetTextFromMergeResolution(string text)
      {
         string bodyMark = GetBodyMark();
         int index = text.IndexOf(bodyMark);
         // Without the mark the split point is unknown, so an exception is thrown instead of
         // guessing.
         if (index < 0)
         {
            throw new Exception(string.Format(
               "Could not resolve conflict. The body mark {0} was not found in the result text. Did you delete it?",
               bodyMark));
         }

         // The first occurrence decides the split: everything before it becomes Text and
         // everything after the full mark becomes EndText.
         this.Text = text.Substring(0, index);
         this.EndText = text.Substring(index + bodyMark.Length);
      }

      public static bool IsContainer(Declaration declaration)
      {
         return declaration is ContainerDeclaration;
      }
   }
}
