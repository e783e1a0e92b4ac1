/*
 * Static helpers used during checkin to reject revision lookups that came back empty and to pick
 * the revision id a changed node is based on.
 */
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using SecurityManager;

namespace Codice.CM.Server.Checkin
{
    class CheckinOperationCommon
    {
        CheckinOperationCommon()
        {
        }

        /// <summary>
        /// revisions and revIds are parallel lists; the first null entry throws
        /// REV_NOT_FOUND_IN_REP with the id at the same index.
        /// </summary>
        internal static void CheckRevisionsFoundInRep(
            RepId repId, IList revisions, IList revIds)
        {
            for (int i = 0; i < revisions.Count; i++)
            {
                if (revisions[i] == null)
                {
                    throw new CmException(
                        "REV_NOT_FOUND_IN_REP", (long)revIds[i], repId);
                }
            }
        }

        /// <summary>
        /// A shelve revision, whose branch id is -1, is based on its ParentId; any other revision
        /// is based on its own Id.
        /// </summary>
        internal static long GetParentId(ChangedNode changedNode)
        {
            if (IsShelveRevision(changedNode))
                return changedNode.RevInfo.ParentId;

            return changedNode.RevInfo.Id;
        }

        internal static bool IsShelveRevision(ChangedNode changed)
        {
            return changed.RevInfo.BranchId == -1;
        }
    }
}
