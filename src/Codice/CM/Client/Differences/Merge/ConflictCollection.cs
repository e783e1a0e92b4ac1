/*
 * Holds a merge's conflicts with a count of those needing manual resolution.
 */
using System.Collections;

namespace Codice.CM.Client.Differences.Merge
{
    public class ConflictCollection
   {
      public ArrayList Conflicts;
      /// <summary>
      /// Any nonzero value makes the automatic merge paths refuse to generate a result.
      /// </summary>
      public int NumNotAutomaticConflicts;

      public ConflictCollection()
      {
         this.Conflicts = new ArrayList();
         this.NumNotAutomaticConflicts = 0;
      }
    }
}
