/*
 * Records a merge link as a pair of source and destination changeset ids.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class MergeLink
    {
        public long SrcCsetId;
        public long DstCsetId;
    }
}
