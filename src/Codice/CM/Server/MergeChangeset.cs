/*
 * Serializable record of a changeset's identifiers, its parent, its branch and a UTC tick
 * timestamp.
 */
using System;

namespace Codice.CM.Server
{
    #region helper classes
    [Serializable]
    public class MergeChangeset
    {
        public long Id;
        public long CsetId;
        public long ParentId;
        public long BranchId;
        public ulong UtcTicks;
    }
    #endregion
}
