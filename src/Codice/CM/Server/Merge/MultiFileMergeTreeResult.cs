/*
 * Holds the outcome of a multi-file merge calculation: the tree conflicts, the multi-file
 * conflicts and the move contributors per language. The first two start empty, while
 * MoveContributors stays null until assigned.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.SemanticMerge.MultiFile;
using Codice.CM.Server.Merge.MultiFile;
using Codice.Tree;

namespace Codice.CM.Server.Merge
{
    internal class MultiFileMergeTreeResult
    {
        internal MergeTreeResult Conflicts;
        internal List<MultiFileConflict> MultiFileConflicts;
        internal Dictionary<Language, List<MergeMoveContributor>> MoveContributors;

        internal MultiFileMergeTreeResult()
        {
            Conflicts = new MergeTreeResult();
            MultiFileConflicts = new List<MultiFileConflict>();
        }
    }
}
