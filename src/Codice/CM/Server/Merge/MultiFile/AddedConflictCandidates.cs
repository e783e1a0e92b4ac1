/*
 * Holds the merge conflicts taken as added candidates, in one list per contributor side; both
 * lists start empty and are set only here.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge.MultiFile
{
    public class AddedConflictCandidates
    {
        public List<MergeConflict> AddedOnSrc { get; private set; }
        public List<MergeConflict> AddedOnDst { get; private set; }

        public AddedConflictCandidates()
        {
            AddedOnSrc = new List<MergeConflict>();
            AddedOnDst = new List<MergeConflict>();
        }
    }
}
