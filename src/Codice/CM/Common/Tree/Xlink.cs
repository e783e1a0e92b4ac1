/*
 * Describes an Xlink: a target repository, changeset and root, with flags for writability and for
 * a relative repository or server, plus optional branch expansion rules. Copy and CloneXlink
 * duplicate a link, giving the copy its own RepositorySpec and its own cloned rule objects.
 * XlinkChangedChecker compares two links field by field, either with or without the rules. Rule
 * lists are compared regardless of order by sorting copies on branch, target branch and user flag.
 * Repository name and server are skipped when the old link marks them relative.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class Xlink
    {
        public Guid GUID;
        public string Name;
        public string Root;
        public Guid ChangesetGuid;

        public RepositorySpec RepSpec = null;
        public bool Writable = false;
        public bool RelativeRepository = false;
        public bool RelativeServer = false;
        public IList<ExpansionRule> ExpansionRules = null;

        /// <summary>
        /// A reserved changeset GUID shared by all instances.
        /// </summary>
        public static readonly Guid PENDING_CHANGES_CSET =
            new Guid("E52F3789-370A-40AB-8E8B-82759D093EC3");

        public void SetNewChangeset(Guid newCsetGuid)
        {
            ChangesetGuid = newCsetGuid;
        }

        public Xlink CloneXlink()
        {
            Xlink xlink = new Xlink();
            Copy(xlink);

            return xlink;
        }

        public void Copy(Xlink dstXlink)
        {
            // Copying onto itself returns at once.
            if (this == dstXlink)
                return;

            dstXlink.Writable = Writable;
            dstXlink.GUID = GUID;
            dstXlink.ChangesetGuid = ChangesetGuid;
            dstXlink.Name = Name;

            // RepSpec must be non-null; only its name and server go into a fresh RepositorySpec,
            // so later edits to one link's spec do not reach the other.
            RepositorySpec repSpec = RepSpec;
            dstXlink.RepSpec = new RepositorySpec();
            dstXlink.RepSpec.Name = repSpec.Name;
            dstXlink.RepSpec.Server = repSpec.Server;

            dstXlink.Root = Root;
            dstXlink.RelativeRepository = RelativeRepository;
            dstXlink.RelativeServer = RelativeServer;

            // With null rules the destination keeps whatever rules it already had; they are not
            // cleared.
            if (ExpansionRules == null)
                return;

            dstXlink.ExpansionRules = new List<ExpansionRule>(ExpansionRules.Count);
            foreach (ExpansionRule expRule in ExpansionRules)
            {
                dstXlink.ExpansionRules.Add(expRule.Clone());
            }
        }
    }

    [Serializable]
    public class ExpansionRule
    {
        public Guid Branch;
        public Guid TargetBranch;
        public bool bIsUserDefined;

        public ExpansionRule Clone()
        {
            ExpansionRule expansionRule = new ExpansionRule();
            expansionRule.Branch = Branch;
            expansionRule.TargetBranch = TargetBranch;
            expansionRule.bIsUserDefined = bIsUserDefined;
            return expansionRule;
        }
    }

    public static class XlinkChangedChecker
    {
        /// <summary>
        /// Same comparison as IsChanged but ignores expansion rules.
        /// </summary>
        public static bool IsTargetChanged(Xlink oldXlink, Xlink newXlink)
        {
            return IsChanged(oldXlink, newXlink, false);
        }

        public static bool IsChanged(Xlink oldXlink, Xlink newXlink)
        {
            return IsChanged(oldXlink, newXlink, true);
        }

        static bool IsChanged(Xlink oldXlink, Xlink newXlink, bool bCheckRules)
        {
            // The same reference, including both null, means unchanged; exactly one null means
            // changed.
            if (oldXlink == newXlink)
                return false;

            if (oldXlink == null || newXlink == null)
                return true;

            if (oldXlink.GUID != newXlink.GUID)
                return true;

            if (oldXlink.ChangesetGuid != newXlink.ChangesetGuid)
                return true;

            if (oldXlink.Writable != newXlink.Writable)
                return true;

            if (oldXlink.RelativeServer != newXlink.RelativeServer)
                return true;

            if (oldXlink.RelativeRepository != newXlink.RelativeRepository)
                return true;

            if (bCheckRules &&  AreExpansionRulesChanged(oldXlink.ExpansionRules, newXlink.ExpansionRules))
                return true;

            // Exactly one null RepSpec counts as changed.
            if (oldXlink.RepSpec == null)
                return newXlink.RepSpec != null;

            if (newXlink.RepSpec == null)
                return true;

            // The relative flags are already known to be equal here, so the old link's flag
            // decides for both.
            if (!oldXlink.RelativeRepository &&
                oldXlink.RepSpec.Name != newXlink.RepSpec.Name)
                return true;

            // Servers are compared through ServerLocator rather than by plain string equality.
            if (!oldXlink.RelativeServer &&
                !ServerLocator.Get().AreSameServer(oldXlink.RepSpec.Server, newXlink.RepSpec.Server))
                return true;

            return false;
        }

        static bool AreExpansionRulesChanged(
            IList<ExpansionRule> oldExpansionRules,
            IList<ExpansionRule> newExpansionRules)
        {
            // Null and empty lists both count as zero, so one null and one empty list are treated
            // as unchanged.
            int oldCount = oldExpansionRules == null ? 0 : oldExpansionRules.Count;
            int newCount = newExpansionRules == null ? 0 : newExpansionRules.Count;

            if (oldCount != newCount)
                return true;

            if (oldCount == 0)
                return false;

            // A single rule on each side needs no sorting.
            if (oldCount == 1)
                return !AreSameRules(oldExpansionRules, newExpansionRules);

            ExpansionRuleComparer comparer = new ExpansionRuleComparer();

            // Sorting copies leaves the callers' lists untouched and makes order irrelevant: [A,
            // B] and [B, A] compare as the same.
            List<ExpansionRule> orderedOldRules = new List<ExpansionRule>(oldExpansionRules);
            orderedOldRules.Sort(comparer);

            List<ExpansionRule> orderedNewRules = new List<ExpansionRule>(newExpansionRules);
            orderedNewRules.Sort(comparer);

            return !AreSameRules(orderedOldRules, orderedNewRules);
        }

        static bool AreSameRules(
            IList<ExpansionRule> oldExpansionRules,
            IList<ExpansionRule> newExpansionRules)
        {
            // Both lists must be the same length; AreExpansionRulesChanged checks the counts
            // first.
            for (int i = 0; i < oldExpansionRules.Count; i++)
            {
                ExpansionRule aOldRule = oldExpansionRules[i];
                ExpansionRule aNewRule = newExpansionRules[i];

                if (aOldRule.Branch != aNewRule.Branch)
                    return false;

                if (aOldRule.TargetBranch != aNewRule.TargetBranch)
                    return false;

                if (aOldRule.bIsUserDefined != aNewRule.bIsUserDefined)
                    return false;
            }

            return true;
        }

        class ExpansionRuleComparer : IComparer<ExpansionRule>
        {
            public int Compare(ExpansionRule x, ExpansionRule y)
            {
                if (x == y)
                    return 0;

                // Orders by Branch, then TargetBranch, then false before true for bIsUserDefined.
                int compareResult = x.Branch.CompareTo(y.Branch);
                if (compareResult != 0)
                    return compareResult;

                compareResult = x.TargetBranch.CompareTo(y.TargetBranch);
                if (compareResult != 0)
                    return compareResult;

                return x.bIsUserDefined.CompareTo(y.bIsUserDefined);
            }
        }
    }
}
