/*
 * Decides whether a merge can finish without the user: it logs the merge information, then writes
 * the merged file when automatic mode finds no conflict needing manual resolution.
 */
namespace Codice.CM.Client.Differences.Merge
{
   public static class AutomaticOrSilentMerge
   {
      public static bool Handle(
          MergeToolInfo toolInfo,
          MergeInfo mergeInfo)
      {
         PrintMergeInfo.ToFile(toolInfo.MergeInfoOutput, mergeInfo);

         if (IsAutomaticResult(toolInfo, mergeInfo))
         {
            AutomaticMergeResultGenerator.GenerateResultFile(
                mergeInfo.BaseFile, mergeInfo.SrcFile, mergeInfo.DstFile, mergeInfo.Conflicts,
                toolInfo.ResultFile, toolInfo.ResultEncoding);
            return true;
         }

         // Silent mode reports success even though no result file was written here.
         if (toolInfo.SilentMode)
            return true;

         return false;
      }

      static bool IsAutomaticResult(
          MergeToolInfo info,
          MergeInfo mergeInfo)
      {
         if (!info.Automatic)
            return false;

         // A null conflict collection counts as no conflicts, so the result is just the base
         // lines.
         return mergeInfo.Conflicts == null ||
                mergeInfo.Conflicts.NumNotAutomaticConflicts == 0;
      }
   }
}
