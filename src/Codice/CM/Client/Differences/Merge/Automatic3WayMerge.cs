using System.Text;

namespace Codice.CM.Client.Differences.Merge
{
   public static class Automatic3WayMerge
   {
      /// <summary>
      /// Automatic 3 way merge. Only resolve the conflicts when it's possible
      /// </summary>
      /// <param name="basePath">Base file path</param>
      /// <param name="srcPath">Src file path</param>
      /// <param name="dstPath">Dst file path</param>
      /// <param name="resultPath">Result file path</param>
      /// <param name="comparisonMethod">Select to compare for example, while: "if (x) {}" == "if(y){}"</param>
      /// <returns>
      /// true if can resolve all the conflicts.
      /// false if it cant resolve some conflict and it doesn't generate the result file.
      /// </returns>
      public static bool Merge(
         string basePath, string srcPath, string dstPath,
         string resultPath, ComparisonMethodTypes comparisonMethod)
      {
         // Base, source and destination encodings are resolved while building the info, and the
         // result encoding is derived from all three.
         MergeToolInfo toolInfo = BuildTxtMergeToolInfo(basePath, srcPath, dstPath, resultPath, comparisonMethod);

         MergeInfo mergeInfo = new MergeInfo(toolInfo);
         // A null conflict collection means there are no conflicts, so the whole base is written
         // as the result.
         if (mergeInfo.Conflicts != null
             && mergeInfo.Conflicts.NumNotAutomaticConflicts > 0)
         {
            // Nothing is written when a conflict needs manual resolution, so an existing result
            // file stays untouched.
            return false;
         }

         AutomaticMergeResultGenerator.GenerateResultFile(
            mergeInfo.BaseFile, mergeInfo.SrcFile, mergeInfo.DstFile, mergeInfo.Conflicts,
            toolInfo.ResultFile, toolInfo.ResultEncoding);

         return true;
      }

      /// <summary>
      /// Builds an automatic, forced-resolution merge description for three text files, with no
      /// default encoding for any contributor.
      /// </summary>
      static MergeToolInfo BuildTxtMergeToolInfo(
         string basePath, string srcPath, string dstPath,
         string resultPath, ComparisonMethodTypes comparisonMethod)
      {
         MergeToolInfo result = new MergeToolInfo();
         result.Base = BuildTxtFileInfo(basePath, null);
         result.Left = BuildTxtFileInfo(srcPath, null);
         result.Right = BuildTxtFileInfo(dstPath, null);
         result.Automatic = true;
         result.ComparisonMethod = comparisonMethod;
         // Forced to autoMerge
         result.MergeResolutionType = MergeResolutionType.Forced;
         result.ResultFile = resultPath;
         result.ResultEncoding = MergeEncodingCalculator.CalculateResultEncoding(
            result.Base.Encoding, result.Left.Encoding, result.Right.Encoding);
         return result;
      }

      /// <summary>
      /// A null default encoding is passed on to GetContributorEncoding unchanged.
      /// </summary>
      static MergeFileInfo BuildTxtFileInfo(string path, Encoding defaultEncoding)
      {
         MergeFileInfo result = new MergeFileInfo();
         result.FileName = path;
         result.Encoding = MergeEncodingCalculator.GetContributorEncoding(path, defaultEncoding);
         return result;
      }
   }
}
