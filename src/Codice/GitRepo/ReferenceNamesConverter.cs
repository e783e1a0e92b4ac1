/*
 * Turns branch and marker names into Git reference names, and the main branch always becomes
 * master.
 */
using Codice.CM.Common;
using Codice.Foreign;

namespace Codice.GitRepo
{
    internal static class ReferenceNamesConverter
    {
        internal static string GetBranchReferenceName(BranchInfo br)
        {
            if (MainBranchChecker.IsMainBranch(br))
                return "master";

            return FromFullBranchName(br.Name);
        }

        internal static string FromMarkerName(string markerName)
        {
            return ForeignBranchConstants.EscapeCharacters(markerName);
        }

        private static string FromFullBranchName(string fullBranchName)
        {
            int idxLastSlash = fullBranchName.LastIndexOf('/');
            if (idxLastSlash == -1)
                throw new System.Exception(Localization.GetString("BISYNC_WRONG_BRANCH_NAME"));

            // Drops the first character and turns the remaining slashes into dashes, so
            // "/main/task1" becomes "main-task1" before escaping. A name with no slash throws
            // instead.
            string plasticBranchNameWithoutSlash = fullBranchName.Substring(1).Replace(
                '/', '-');

            return ForeignBranchConstants.EscapeCharacters(plasticBranchNameWithoutSlash);
        }
    }
}
