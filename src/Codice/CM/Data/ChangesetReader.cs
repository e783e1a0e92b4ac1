/*
 * Reads the changeset at the reader's current row by passing the whole job to
 * ObjectManager.GetChangesetInfo.
 */
using Codice.CM.Common;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data
{
    internal static class ChangesetReader
    {
        internal static ChangesetInfo Read(
            RepId repId,
            CmDataReader cmreader)
        {
            return ObjectManager.GetChangesetInfo(repId, cmreader, true);
        }
    }
}
