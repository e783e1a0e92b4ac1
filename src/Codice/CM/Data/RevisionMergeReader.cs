/*
 * Reads a revision merge record for replication by handing the reader to
 * ObjectManager.GetReplicatedRevisionMerge.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data
{
    internal static class RevisionMergeReader
    {
        internal static ReplicatedRevisionMerge Read(
            RepId repId,
            CmDataReader cmreader)
        {
            return ObjectManager.GetReplicatedRevisionMerge(cmreader);
        }
    }
}
