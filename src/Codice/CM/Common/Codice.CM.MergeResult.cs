/*
 * Holds what a merge computes: ancestor changeset ids, a status, the conflict tree and virtual
 * ancestors, each with its source and destination changesets, the ancestor used and its bases;
 * MergeToResult adds the created changeset id.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common
{
    [Serializable]
    public sealed class MergeResult
    {
        public long[] AncestorCsetIds;
        public MergeResultStatus ResultStatus;
        public MergeTreeResult ResultConflicts;
        public List<VirtualAncestor> VirtualAncestors;
    }

    [Serializable]
    public class VirtualAncestor
    {
        public long Id;
        public long SrcChangeset;
        public long DstChangeset;
        public long UsedAncestor;
        public long[] Bases;
    }

    [Serializable]
    public sealed class MergeToResult
    {
        public MergeResult MergeResult;
        public long CreatedChangesetId;
    }
}
