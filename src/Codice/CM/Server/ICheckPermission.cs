/*
 * Checks permissions on the repository server, on triggers, on repositories and on repository
 * objects. It also runs path-level checks that prune or validate trees, differences and merge
 * results for a branch. Boolean and list methods report their outcome directly, while the void
 * checks return no value.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Server
{
    public interface ICheckPermission
    {
        bool CheckRepServerPermission(Permissions permissions);
        bool CheckTriggerPermission(long triggerId, Permissions permissions);

        bool CheckRepositoryPermission(
            RepId repId,
            Permissions permissions);

        /// <summary>
        /// This overload also takes the repository owner SEID along with the repository id.
        /// </summary>
        bool CheckRepositoryPermission(
            RepId repId,
            SEID repOwner,
            Permissions permissions);

        RepositoryInfo[] PruneRepositoryList(
            RepositoryInfo[] reps);

        bool CheckRepObjectPermission(
            RepId repId,
            long objId,
            Permissions permissions);

        /// <summary>
        /// This overload takes the object's owner SEID and ACL id in addition to its id.
        /// </summary>
        bool CheckRepObjectPermission(
            RepId repId,
            long objId,
            SEID objOwner,
            long aclId,
            Permissions permissions);

        /// <summary>
        /// Batch form of the object check: it takes lists of ids, owners and ACL ids and returns a
        /// list of bools.
        /// </summary>
        List<bool> CheckRepObjectsPermission(
            RepId repId,
            List<long> objIds,
            List<SEID> objOwners,
            List<long> aclIds,
            Permissions permissions);

        void CheckPermission(
            RepId repId,
            long brId,
            Codice.CM.Common.Tree.ChangedNode tree);

        /// <summary>
        /// Unlike CheckPermission, which returns nothing, this collects check-in security
        /// exceptions into a list.
        /// </summary>
        List<Codice.CM.Common.Tree.CheckinException> GetCheckinSecurityExceptions(
            RepId repId,
            long brId,
            Codice.CM.Common.Tree.ChangedNode tree);

        TreeNode PruneTree(
            RepId repId,
            long brId,
            string rootPath,
            TreeNode tree,
            SEID treeOwner);

        /// <summary>
        /// Takes the same arguments as PruneTree but returns only a bool.
        /// </summary>
        bool CheckNeedsTreePruning(
            RepId repId,
            long brId,
            string rootPath,
            TreeNode tree,
            SEID treeOwner);

        DifferenceArray PruneDifferences(
            RepId repId,
            long brId,
            string rootPath,
            DifferenceArray diffs,
            SEID dstOwner);

        void CheckMergeResultPermissions(
            RepId repId,
            long srcBrId,
            long dstBrId,
            SEID srcOwner,
            SEID dstOwner,
            MergeTreeResult merges,
            TreeNode dstTree);

        void CheckMovedSecuredPathsCollisions(
            RepId repId,
            long brId,
            IList<long> movedItemsIds,
            ChangedNode chgTree,
            TreeNode serverTree,
            SEID treeOwner);

        /// <summary>
        /// Takes a repository, branch and owner, with no path or tree.
        /// </summary>
        bool IsPathPermissionsCheckNeeded(
            RepId repId,
            long brId,
            SEID treeOwner);

        /// <summary>
        /// The caller chooses case handling through bIgnoreCase, which is passed along with the
        /// path.
        /// </summary>
        void CheckPathReadPermission(
            RepId repId,
            long brId,
            bool bIgnoreCase,
            string path,
            SEID owner);
    }
}
