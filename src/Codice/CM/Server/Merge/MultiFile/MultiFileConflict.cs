/*
 * Pairs a refactor group with its merge conflicts, keyed by item id; the dictionary starts empty
 * and callers fill it directly.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge.MultiFile
{
    class MultiFileConflict
    {
        internal Dictionary<long, MergeConflict> Conflicts;

        internal SemanticMerge.MultiFile.RefactorGroup RefactorGroup
        {
            get { return mRefactorGroup; }
        }

        internal MultiFileConflict(SemanticMerge.MultiFile.RefactorGroup refactorGroup)
        {
            mRefactorGroup = refactorGroup;
            Conflicts = new Dictionary<long, MergeConflict>();
        }

        SemanticMerge.MultiFile.RefactorGroup mRefactorGroup;
    }
}
