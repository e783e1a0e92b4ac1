/*
 * Rewrites a branch name for use as a git reference name. Each of ~, ^, space and backslash
 * becomes '-', and each ".." becomes '-'. A leading '.' is replaced by '-', and a trailing ".lock"
 * is replaced by a single '-'. For example, ".feature..x.lock" becomes "-feature-x-".
 */
using System;

namespace Codice.Foreign
{
    public class ForeignBranchConstants
    {
        public const string MainBranch = "master";

        public static string EscapeCharacters(string branchName)
        {
            // Replace works left to right without overlap, so "..." becomes "-.".
            branchName = branchName.Replace('~','-')
                                   .Replace('^','-')
                                   .Replace(' ','-')
                                   .Replace('\\', '-')
                                   .Replace("..", "-");

            if(branchName.StartsWith("."))
                branchName = '-' + branchName.Substring(1, branchName.Length - 1);

            if(branchName.EndsWith(".lock"))
                branchName = branchName.Remove(branchName.Length - 5) + '-';

            return branchName;
        }
    }
}
