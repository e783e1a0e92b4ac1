/*
 * Checks replication permissions for the current caller, at repository level or on a single branch
 * object, and throws a security exception when they are missing. Branch GUIDs and changeset
 * numbers are first resolved to object ids through the data query layer.
 */
using Codice.CM.Common;
using Codice.CM.Server;

using SecurityManager;

namespace Codice.CM.Server.Replication
{
    internal static class ReplicationPermissionChecker
    {
        internal static void CheckReplicateWritePermission(RepId repId)
        {
            CheckRepositoryPermission(repId, Permissions.replicatewrite);
        }

        internal static void CheckReplicateWritePermission(RepId repId, long brId)
        {
            CheckRepObjectPermission(repId, brId, Permissions.replicatewrite);
        }

        /// <summary>
        /// The branch GUID is resolved to its object id before the read permission is checked on
        /// that object.
        /// </summary>
        internal static void CheckReplicateReadPermission(RepId repId, System.Guid branch)
        {
            long brId = Codice.CM.Data.DataQueryFactory.Get().GetObjectIdFromGuid(
                repId, branch, ObjectType.Branch);

            CheckRepObjectPermission(repId, brId, Permissions.replicateread);
        }

        /// <summary>
        /// Repository-level failures report the repository itself as the secured object.
        /// </summary>
        internal static void CheckRepositoryPermission(RepId repId, Permissions permission)
        {
            if (!SecurityFactory.GetCheckPermission().CheckRepositoryPermission(
                        repId, permission))
            {
                throw SecurityHandler.NewSecurityAclException(new SOTRepository(repId),
                                                              permission.ToString());
            }
        }

        /// <summary>
        /// A branch given only by a changeset (Id -1 and a positive Changeset) is checked on the
        /// branch that holds that changeset, and an unknown changeset number raises
        /// CHANGESET_DOESNTEXIST. Any other input is checked on brInfo.Id directly.
        /// </summary>
        internal static void CheckHydratePermission(RepId repId, BranchInfo brInfo) 
        {
            if (brInfo.Id == -1 && brInfo.Changeset > 0)
            {
                ChangesetInfo chInfo = Codice.CM.Data.DataQueryFactory
                    .Get().FindChangesetByNumber(repId, brInfo.Changeset);
                if (chInfo == null)
                    throw new CmException("CHANGESET_DOESNTEXIST", brInfo.Changeset);
                CheckRepObjectPermission(repId, chInfo.BranchId, Permissions.replicatewrite);
            }
            else
                CheckRepObjectPermission(repId, brInfo.Id, Permissions.replicatewrite);
        }

        /// <summary>
        /// Object-level checks leave the throwing to SecurityHandler, passing it the object id.
        /// </summary>
        static void CheckRepObjectPermission(RepId repId, long id, Permissions permission)
        {
            if (SecurityFactory.GetCheckPermission().CheckRepObjectPermission(
                        repId, id, permission))
                return;

            SecurityHandler.ThrowSecurityAclException(repId, id, permission.ToString());
        }
    }
}
