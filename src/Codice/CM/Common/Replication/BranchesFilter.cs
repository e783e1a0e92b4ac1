/*
 * Serializable holder for two lists of branch GUIDs, one to include and one to exclude.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class BranchesFilter
    {
        public IList<Guid> IncludedBranches;
        public IList<Guid> ExcludedBranches;
    }
}
