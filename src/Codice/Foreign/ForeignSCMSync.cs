/*
 * Result types for a sync: counts of objects, branches and changesets, an optional push result,
 * and the names of branches found in conflict.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class PushResult
    {
        public Dictionary<string, string> RejectedReferences;
        public bool AllReferencesRejected;
    }

    public class SyncResult
    {
        public long Objects;

        public long Branches;

        public long Changesets;

        public PushResult PushResult;

        /// <summary>
        /// The list is created on first read, so the getter never returns null and callers may add
        /// to it directly.
        /// </summary>
        public List<string> ConflictBranches
        {
            get
            {
                if (mConflictBranches == null)
                {
                    mConflictBranches = new List<string>();
                }

                return mConflictBranches;
            }
        }

        List<string> mConflictBranches;
    }
}
