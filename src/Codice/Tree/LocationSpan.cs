/*
 * Line and column range of a declaration, fixed except for shifting both lines by a count.
 */
namespace Codice.Tree
{
   public class LocationSpan
   {
      public int StartLine { get; private set; }
      public int StartColumn { get; private set; }
      public int EndLine { get; private set; }
      public int EndColumn  { get; private set; }
      public int Length { get { return EndLine - StartLine; } }

      public LocationSpan(
         int startLine,
         int startColumn,
         int endLine,
         int endColumn
      ) {
         StartLine = startLine;
         StartColumn = startColumn;
         EndLine = endLine;
         EndColumn = endColumn;
      }

      public void SubstractLine(int count)
      {
         // A positive count moves the span up. Columns are unchanged, and lines can go below zero.
         StartLine -= count;
         EndLine -= count;
      }

      /// <summary>
      /// A single shared instance, so a SubstractLine call on it is seen by every user of Default.
      /// </summary>
      public static LocationSpan Default = new LocationSpan(0,0,0,0);
   }
}
