/*
 * Detects name clashes between declarations that the source added or moved and declarations that
 * the destination added or moved, and records them in the shared SemanticMergeResult.
 * FindConflicts runs four passes in a fixed order: source adds and then source moves are checked
 * against destination adds, and then source moves and source adds are checked against destination
 * moves. Each pass pairs differences by identifier, parent and parameter types through
 * GetNameConflicts. It then discards pairs whose two declarations are equal, or marks them
 * automatic, and stores the rest under one result category. Source-to-destination id matches
 * persist in a dictionary, so a child under a matched parent can pair with the child under that
 * parent's counterpart.
 */
using System.Collections.Generic;

using Codice.Tree;
using Codice.CM.Client.Differences;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// SemanticMerge search for the different kind of cases that lead to a name conflict:
    /// same signature in two declarations (fields, methods, properties...).
    /// For instance:
    ///     - an added field to the source AND to the destination, same name (tequila.add evil_twin)
    ///     - an added field AND a moved one that has the same name (tequila.moved added_moved_conflict) 
    ///     - an added field to the source that already exists at the same level (tequila.evil_twin)
    ///     - two moved different fields to the same level that has the same signature (tequila.moved cycle...)
    /// 
    /// Signature has to be declared by SemanticMerge, and it is the minimal info to identify a declaration.
    /// For variables: name. For methos: name + parameters.
    /// </summary>
    internal class ConflictNamesSearcher
    {
        internal ConflictNamesSearcher(SemanticMergeResult mergeResult)
        {
            mMergeResult = mergeResult;
            // Never cleared, so matches from earlier passes (and earlier FindConflicts calls on
            // this instance) keep influencing HaveSameParentId; a repeated source id overwrites
            // its previous entry.
            mDifferenceIdsMatchedAsEvilTwin = new Dictionary<long, long>();
        }

        internal void FindConflicts(
            DiffResult srcDiffs,
            DiffResult dstDiffs,
            TreeNode srcTree,
            TreeNode dstTree)
        {
            // The cache is looked up by declaration identifier; this one, over destination adds,
            // serves the first two passes.
            NameDifferencesCache nameDiffsCache = new NameDifferencesCache(dstDiffs.Added);

            FindEvilTwins(srcTree, dstTree, srcDiffs, nameDiffsCache);

            FindMovedAddedConflicts(srcTree, dstTree, srcDiffs, nameDiffsCache);

            // Rebuilt over destination moves for the last two passes, so source differences
            // matched to adds above can also pair with moves here.
            nameDiffsCache = new NameDifferencesCache(dstDiffs.Moved);

            FindMovedEvilTwins(srcTree, dstTree, srcDiffs, nameDiffsCache);

            FindAddedMovedConflicts(srcTree, dstTree, srcDiffs, nameDiffsCache);
        }

        void FindEvilTwins(
            TreeNode srcTree,
            TreeNode dstTree,
            DiffResult srcDiffs,
            NameDifferencesCache nameDiffsCache)
        {
            // May return null when nothing matches; FilterEqualAdded tolerates null.
            List<Conflict> nameConflicts = GetNameConflicts(srcDiffs.Added, nameDiffsCache);
            FilterEqualAdded(nameConflicts, srcTree, dstTree);
            mMergeResult.AddConflicts(nameConflicts, mMergeResult.EvilTwins);
        }

        void FindMovedEvilTwins(
            TreeNode srcTree,
            TreeNode dstTree,
            DiffResult srcDiffs,
            NameDifferencesCache nameDiffsCache)
        {
            List<Conflict> nameConflicts = GetNameConflicts(srcDiffs.Moved, nameDiffsCache);
            FilterEqualMoved(nameConflicts, srcTree, dstTree);
            mMergeResult.AddConflicts(nameConflicts, mMergeResult.MovedEvilTwins);
        }

        void FindAddedMovedConflicts(
            TreeNode srcTree,
            TreeNode dstTree,
            DiffResult srcDiffs,
            NameDifferencesCache nameDiffsCache)
        {
            List<Conflict> nameConflicts = GetNameConflicts(srcDiffs.Added, nameDiffsCache);
            FilterEqualAdded(nameConflicts, srcTree, dstTree);
            mMergeResult.AddConflicts(nameConflicts, mMergeResult.AddedMoved);
        }

        void FindMovedAddedConflicts(
            TreeNode srcTree,
            TreeNode dstTree,
            DiffResult srcDiffs,
            NameDifferencesCache nameDiffsCache)
        {
            List<Conflict> nameConflicts = GetNameConflicts(srcDiffs.Moved, nameDiffsCache);
            FilterEqualMoved(nameConflicts, srcTree, dstTree);
            mMergeResult.AddConflicts(nameConflicts, mMergeResult.MovedAdded);
        }


        /// <summary>
        /// Given the source differences, returns the differences that cause a conflict, in other words,
        /// that have the same name in the destination
        /// </summary>
        List<Conflict> GetNameConflicts(
            List<Difference> srcDiffs,
            NameDifferencesCache nameDiffsCache)
        {
            // Returns null rather than an empty list when there is nothing to compare.
            if (srcDiffs == null || srcDiffs.Count == 0 ||
                !nameDiffsCache.HasDifferences())
                return null;

            List<Conflict> nameConflicts = null;

            // Makes a destination difference pair with at most one source difference per call,
            // except for the same-id shortcut in GetSameNameDifference, which bypasses this list.
            List<Difference> dstDiffsAlreadyMatched = new List<Difference>();
            foreach (Difference srcDiff in srcDiffs)
            {
                Difference matchedDiff = GetSameNameDifference(srcDiff, nameDiffsCache, dstDiffsAlreadyMatched);

                if (matchedDiff == null)
                    continue;

                if (nameConflicts == null)
                    nameConflicts = new List<Conflict>();

                nameConflicts.Add(CreateConflict(srcDiff, matchedDiff));

                // Lets later children of this source declaration count as siblings of children of
                // the matched destination declaration (see HaveSameParentId).
                mDifferenceIdsMatchedAsEvilTwin[srcDiff.Declaration.Id] = matchedDiff.Declaration.Id;
                dstDiffsAlreadyMatched.Add(matchedDiff);
            }

            return nameConflicts;
        }

        /// <summary>
        /// Checks candidates in cache order: a candidate with the same declaration id is returned
        /// immediately, even after another match was found. Otherwise a candidate needs the same
        /// (or matched) parent and must not be taken yet. It matches on name alone if either side
        /// lacks parameters; otherwise alias and parameter types must agree. The first qualifying
        /// candidate wins. Example: source Foo(int) in parent 5 against candidates Foo(string) and
        /// Foo(int), both in parent 5, returns Foo(int).
        /// </summary>
        Difference GetSameNameDifference(
            Difference srcDiff,
            NameDifferencesCache nameDiffsCache,
            List<Difference> dstDiffsAlreadyMatched)
        {
            if (!nameDiffsCache.HasDifferences())
                return null;

            List<Difference> sameNameDifferences = nameDiffsCache.GetSameNameDifferences(
                srcDiff.Declaration.Identifier);

            if (sameNameDifferences == null)
                return null;

            Difference matchedDifference = null;

            foreach (Difference currentDifference in sameNameDifferences)
            {
                //Same name and same id. This is the same declaration (false positive on name cache)
                if (currentDifference.Declaration.Id == srcDiff.Declaration.Id)
                    return currentDifference;

                if (!HaveSameParentId(currentDifference, srcDiff))
                    continue;

                if (dstDiffsAlreadyMatched.Contains(currentDifference))
                    continue;

                // A field against a field, or a field against a method, is matched by name alone;
                // alias and parameters are not checked.
                if (!HaveParameters(currentDifference.Declaration, srcDiff.Declaration))
                {
                    matchedDifference = GetFirstMatchingDifference(matchedDifference, currentDifference);
                    continue;
                }

                if (currentDifference.Declaration.Alias != srcDiff.Declaration.Alias)
                    continue;

                if (!HaveSameParameters(currentDifference.Declaration, srcDiff.Declaration))
                    continue;

                matchedDifference = GetFirstMatchingDifference(matchedDifference, currentDifference);
            }

            return matchedDifference;
        }

        bool HaveParameters(Declaration baseDeclaration, Declaration srcDeclaration)
        {
            if (!(baseDeclaration is Parametrizable))
                return false;

            if (!(srcDeclaration is Parametrizable))
                return false;

            return true;
        }

        /// <summary>
        /// Only parameter types are compared, by position; names are ignored. (int a, string b)
        /// matches (int x, string y), but not (string, int). Null and empty parameter lists are
        /// treated alike.
        /// </summary>
        bool HaveSameParameters(Declaration baseDeclaration, Declaration srcDeclaration)
        {
            Parametrizable baseParametrizable = baseDeclaration as Parametrizable;
            Parametrizable srcParametrizable = srcDeclaration as Parametrizable;

            if (AreEmptyParameters(baseParametrizable.Parameters) &&
                AreEmptyParameters(srcParametrizable.Parameters))
                return true;

            if (AreEmptyParameters(baseParametrizable.Parameters) ||
                AreEmptyParameters(srcParametrizable.Parameters))
                return false;

            if (baseParametrizable.Parameters.Count != srcParametrizable.Parameters.Count)
                return false;

            for (int i = 0; i < baseParametrizable.Parameters.Count; i++)
            {
                if (baseParametrizable.Parameters[i].Type != srcParametrizable.Parameters[i].Type)
                    return false;
            }

            return true;
        }

        bool AreEmptyParameters(List<ParameterDeclaration> parameters)
        {
            return (parameters == null || parameters.Count == 0);
        }

        /// <summary>
        /// Parents also count as the same when the source parent was matched earlier to the
        /// destination parent. For example, if source class 10 was paired with destination class
        /// 20, a source child under 10 and a destination child under 20 qualify.
        /// </summary>
        bool HaveSameParentId(Difference diff, Difference srcDiff)
        {
            if (diff.ParentId == srcDiff.ParentId)
                return true; 

            long parentId;
            if (!mDifferenceIdsMatchedAsEvilTwin.TryGetValue(srcDiff.ParentId, out parentId))
                return false;

            return parentId == diff.ParentId;
        }

        /// <summary>
        /// Iterates over a copy because conflicts are removed from conflictList inside the loop.
        /// Same declaration id means both sides carry the same item: the source add is discarded
        /// and the conflict is dropped. Unequal declarations stay as conflicts. Equal ones at
        /// different positions stay but are marked automatic. Equal ones at the same position are
        /// discarded like the same-id case.
        /// </summary>
        void FilterEqualAdded(List<Conflict> conflictList, TreeNode srcTree, TreeNode dstTree)
        {
            if (conflictList == null || conflictList.Count == 0)
                return;

            List<Conflict> conflictsCopy = new List<Conflict>(conflictList);

            foreach (Conflict conflict in conflictsCopy)
            {
                if (conflict.SrcDiff.Declaration.Id == conflict.DstDiff.Declaration.Id)
                {
                    mMergeResult.AddDiscardedDifference(conflict.SrcDiff, mMergeResult.DiscardedAdded);
                    conflictList.Remove(conflict);
                    continue;
                }

                if (!IsEquals(conflict.SrcDiff.Declaration, conflict.DstDiff.Declaration, srcTree, dstTree))
                    continue;

                if (conflict.SrcDiff.Position != conflict.DstDiff.Position)
                {
                    conflict.SetAutomatic();
                    continue;
                }

                mMergeResult.AddDiscardedDifference(conflict.SrcDiff, mMergeResult.DiscardedAdded);
                conflictList.Remove(conflict);
            }
        }

        /// <summary>
        /// Same rules as FilterEqualAdded, but discarded source differences go to DiscardedMoved.
        /// </summary>
        void FilterEqualMoved(List<Conflict> conflictList, TreeNode srcTree, TreeNode dstTree)
        {
            if (conflictList == null || conflictList.Count == 0)
                return;

            List<Conflict> conflictsCopy = new List<Conflict>(conflictList);

            foreach (Conflict conflict in conflictsCopy)
            {
                if (conflict.SrcDiff.Declaration.Id == conflict.DstDiff.Declaration.Id)
                {
                    mMergeResult.AddDiscardedDifference(conflict.SrcDiff, mMergeResult.DiscardedMoved);
                    conflictList.Remove(conflict);
                    continue;
                }

                if (!IsEquals(conflict.SrcDiff.Declaration, conflict.DstDiff.Declaration, srcTree, dstTree))
                    continue;

                if (conflict.SrcDiff.Position != conflict.DstDiff.Position)
                {
                    conflict.SetAutomatic();
                    continue;
                }

                mMergeResult.AddDiscardedDifference(conflict.SrcDiff, mMergeResult.DiscardedMoved);
                conflictList.Remove(conflict);
            }
        }

        bool IsEquals(
            Declaration srcDeclaration, Declaration dstDeclaration,
            TreeNode srcTree, TreeNode dstTree)
        {
            // Non-containers compare their declarations directly. Containers are looked up by id
            // in each tree, and the found nodes are compared instead, so their children take part.
            if (!ContainerDeclaration.IsContainer(srcDeclaration))
                return DeclarationComparer.EqualsDeclaration(srcDeclaration, dstDeclaration);

            TreeNode srcNode = TreeNodeFinder.FindNode(srcDeclaration.Id, srcTree);
            TreeNode dstNode = TreeNodeFinder.FindNode(dstDeclaration.Id, dstTree);

            return TreeNodeComparer.EqualsNode(srcNode, dstNode);
        }

        /// <summary>
        /// Exactly one side being a move gives an AddedMovedConflict; two moves or two adds give an
        /// EvilTwinConflict.
        /// </summary>
        Conflict CreateConflict(Difference srcDiff, Difference dstDiff)
        {
            if (dstDiff is DiffMoved && !(srcDiff is DiffMoved))
                return new AddedMovedConflict(srcDiff, dstDiff);

            if (srcDiff is DiffMoved && !(dstDiff is DiffMoved))
                return new AddedMovedConflict(srcDiff, dstDiff);

            return new EvilTwinConflict(srcDiff, dstDiff);
        }

        /// <summary>
        /// Keeps the earlier match, so the first qualifying candidate in cache order wins.
        /// </summary>
        Difference GetFirstMatchingDifference(Difference firstMatchingDifference, Difference diff)
        {
            if (firstMatchingDifference == null)
                return diff;

            return firstMatchingDifference;
        }

        /// <summary>
        /// Shared output; every pass adds conflicts and discarded differences to it.
        /// </summary>
        SemanticMergeResult mMergeResult;
        Dictionary<long, long> mDifferenceIdsMatchedAsEvilTwin;
    }
}
