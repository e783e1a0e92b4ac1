/*
 * Turns a foreign reference name into a branch short name plus an optional parent branch. A
 * reference already in the map reuses its branch's name. Otherwise the name is split on '-', and
 * each growing prefix that matches a mapped reference, or an existing branch under the current
 * parent, becomes the new parent. Unmatched levels are kept and joined into the short name.
 * IBranchFinder supplies the branch lookups, and NameInfo.GetFullName rebuilds the slash-separated
 * full name from parent and short name.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync
{
    public class PlasticBranchNameResolver
    {
        public class NameInfo
        {
            public string ShortName;

            public BranchInfo ParentBranch;

            /// <summary>
            /// -1 when there is no parent; BranchReferenceMapper passes this to branch creation.
            /// </summary>
            public long ParentBranchId
            {
                get
                {
                    if (ParentBranch != null)
                        return ParentBranch.Id;

                    return -1;
                }
            }

            public string GetFullName()
            {
                return GetFullBranchName(ParentBranch, ShortName);
            }
        }

        public interface IBranchFinder
        {
            BranchInfo GetBranchInfo(string brFullName);
        }

        static string GetShortBranchName(string fullName)
        {
            int separatorIdx = fullName.LastIndexOf('/');
            return fullName.Substring(separatorIdx + 1);
        }

        static string GetParentBranchName(string fullName)
        {
            int separatorIdx = fullName.LastIndexOf('/');
            return fullName.Substring(0, separatorIdx);
        }

        /// <summary>
        /// A null parent gives a top-level name, so "task" becomes "/task"; under parent "/main" it
        /// becomes "/main/task".
        /// </summary>
        static string GetFullBranchName(BranchInfo parentBranch, string shortName)
        {
            if (parentBranch == null)
                return "/" + shortName;

            return parentBranch.Name + "/" + shortName;
        }

        const char BRANCH_HIERACHY_SEPARATOR = '-';

        static string ConcatRefNameLevel(string refName, string level)
        {
            if (refName == null)
                return level;

            return refName + BRANCH_HIERACHY_SEPARATOR + level;
        }

        /// <summary>
        /// Replaces '@', '#' and the single quote with '-', so "a@b" becomes "a-b".
        /// </summary>
        static string EscapeCharacters(string name)
        {
            return name
                .Replace('@', '-')
                .Replace('#', '-')
                .Replace('\'', '-');
        }

        public static NameInfo GetValidBranchName(
            string refName,
            Dictionary<string, BranchInfo> referenceBranchMap,
            IBranchFinder brFinder)
        {
            NameInfo result = new NameInfo();

            BranchInfo foundBranch;

            // For a mapped reference the branch's own name is split back into short name and
            // parent; a ParentBranch of -1 marks a top-level branch, so no parent is looked up.
            if (referenceBranchMap.TryGetValue(refName, out foundBranch))
            {
                if (foundBranch.ParentBranch == -1)
                {
                    result.ShortName = GetShortBranchName(foundBranch.Name);
                    return result;
                }

                result.ShortName = GetShortBranchName(foundBranch.Name);
                result.ParentBranch = brFinder.GetBranchInfo(
                    GetParentBranchName(foundBranch.Name));
                return result;
            }

            string[] splitReference = refName.Split(BRANCH_HIERACHY_SEPARATOR);

            // With no '-' in the name, the whole escaped name becomes a top-level short name.
            if (splitReference.Length == 1)
            {
                result.ShortName = EscapeCharacters(refName);
                return result;
            }

            string referenceName = null;
            string accumulatedAsShortName = null;

            // Every level but the last is tried as a parent. Example: "master-task-1" with
            // "master" mapped to "/main". Level "master" matches the map and sets the parent.
            // Level "task" gives the prefix "master-task", which is unmapped, so "/main/task" is
            // looked up. If it is absent, "task" stays pending and the last level makes the short
            // name "task-1", full name "/main/task-1".
            for (int i = 0; i < splitReference.Length - 1; i++)
            {
                string refLevel = splitReference[i];

                referenceName = ConcatRefNameLevel(referenceName, refLevel);

                // Only the first level can give an empty prefix, when the name starts with '-';
                // the empty level is kept pending so the leading dash survives in the short name.
                if (referenceName == string.Empty)
                {
                    accumulatedAsShortName = ConcatRefNameLevel(
                        accumulatedAsShortName, refLevel);
                    continue;
                }

                // A prefix match in the map replaces the parent and drops the pending levels,
                // which belong to that reference.
                if (referenceBranchMap.TryGetValue(referenceName, out foundBranch))
                {
                    result.ParentBranch = foundBranch;
                    accumulatedAsShortName = null;
                    continue;
                }

                accumulatedAsShortName = ConcatRefNameLevel(accumulatedAsShortName, refLevel);

                // The pending levels, escaped, are tried as a child of the current parent; a hit
                // makes that branch the new parent.
                foundBranch = brFinder.GetBranchInfo(
                    GetFullBranchName(
                        result.ParentBranch,
                        EscapeCharacters(accumulatedAsShortName)));

                if (foundBranch != null)
                {
                    result.ParentBranch = foundBranch;
                    accumulatedAsShortName = null;
                }
            }

            accumulatedAsShortName = ConcatRefNameLevel(accumulatedAsShortName, splitReference[splitReference.Length - 1]);

            result.ShortName = EscapeCharacters(accumulatedAsShortName);
            return result;
        }
    }
}
