/*
 * Records one merge link between a source and a destination revision, with its change type.
 */
using System;

namespace Codice.CM.Common.Merge
{
    [Serializable]
    public class RevisionMerge
    {
        public long SrcRevId;
        public long DstRevId;

        public MergeChangeType Type;

        public MergeLinkRealizationInfo Link;
    }
}
