/*
 * Holds the merge conflicts taken as deleted candidates, one list per contributor side;
 * AddedCandidateChecker reads the counts of these lists.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge.MultiFile
{
    public class DeletedConflictCandidates
    {
        public List<MergeConflict> DeletedOnSrc { get; private set; }
        public List<MergeConflict> DeletedOnDst { get; private set; }

        public DeletedConflictCandidates()
        {
            DeletedOnSrc = new List<MergeConflict>();
            DeletedOnDst = new List<MergeConflict>();
        }
    }
}
