/*
 * Builds a branch's changeset list from the stored changesets first, then adds pushed complete
 * changesets whose GUID is not among the stored ones. When stored changesets exist, each one whose
 * ParentId is below -1 gets ParentGUID from referenceIdMappings, looked up by the negated id; for
 * example -42 is looked up as 42. Returns null only when storedChangesets is null and nothing was
 * pushed.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    internal static class ChangesetsOnBranchFiller
    {
        internal static IList<ReplicatedChangesetInfo> CalculateChangesetsOnBranch(
            ReplicatedChangesetInfo[] storedChangesets,
            List<ReplicatedChangesetInfo> pushedCompleteCsetsInBranch,
            Dictionary<long, Guid> referenceIdMappings)
        {
            List<ReplicatedChangesetInfo> result = new List<ReplicatedChangesetInfo>();
            HashSet<Guid> newCsetGuids = new HashSet<Guid>();

            if (storedChangesets != null)
            {
                foreach (ChangesetInfo csetInfo in storedChangesets)
                {
                    newCsetGuids.Add(csetInfo.GUID);
                }
                result.AddRange(storedChangesets);
            }

            foreach (ReplicatedChangesetInfo csetInfo in pushedCompleteCsetsInBranch)
            {
                if (newCsetGuids.Contains(csetInfo.GUID))
                    continue;
                result.Add(csetInfo);
            }

            // Without stored changesets there are no reference parents to resolve.
            if (storedChangesets == null)
            {
                if (result.Count == 0)
                    return null;
                return result;
            }

            foreach (ReplicatedChangesetInfo csetInfo in storedChangesets)
            {
                Guid referenceId;

                // -1 means no parent and non-negative values are plain ids; only ids below -1 mark
                // a reference.
                if (csetInfo.ParentId >= -1)
                    continue;

                if (!referenceIdMappings.TryGetValue(-csetInfo.ParentId, out referenceId))
                    continue;

                // The result holds these same instances, so the returned list sees the new
                // ParentGUID.
                csetInfo.ParentGUID = referenceId;
            }

            return result;
        }
    }
}
