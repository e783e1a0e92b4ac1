/*
 * Pairs a branch with a foreign reference; BuildMappings leaves Branch null for unmatched
 * references and Reference null for unmatched branches.
 */
using Codice.CM.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class BranchReferenceMap
    {
        internal BranchReferenceMap(BranchInfo brInfo, ForeignReference reference)
        {
            Branch = brInfo;
            Reference = reference;
        }

        internal BranchInfo Branch;
        internal ForeignReference Reference;
    }
}
