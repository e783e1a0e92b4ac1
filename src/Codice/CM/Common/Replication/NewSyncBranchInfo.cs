/*
 * Serializable pairing of a branch description with a list of changeset GUIDs, both null by
 * default.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class NewSyncBranchInfo
    {
        public SyncBranchInfo Branch = null;
        public IList<Guid> Changesets = null;
    }
}
