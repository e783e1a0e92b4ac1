/*
 * Builds the item model for a path inside a repository's changeset tree. The requested changeset,
 * branch or label is turned into a changeset id, the server's tree for that path is fetched, and
 * the root plus its direct children become ItemModel entries. Owner SEIDs and branch ids from
 * those same nodes are resolved to names in two batch lookups before any model is built, so
 * GetSeids and GetBranchIds must cover exactly the nodes that GetNodeItemModel later reads. Xlink
 * children bypass the batches and are resolved one by one against their target repository.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Utils;

using Codice.CM.Interfaces;
using Codice.CM.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal class ItemsQuery : IItemsQuery
    {
        /// <summary>
        /// Returns null when the spec cannot be turned into a changeset or the server returns no
        /// tree for the path. Otherwise it returns a model whose Children list the path's direct
        /// entries.
        /// </summary>
        ItemModel IItemsQuery.Get(
            string repoName,
            RepId repId,
            string name,
            string type,
            string path,
            SEID seid)
        {
            long csetId = GetChangesetId(repId, name, type, seid);

            // GetChangesetId returns -1 both for an unknown type and for a spec it could not find.
            if (csetId == -1L)
                return null;

            TreeNode tree = AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    // Only the Data of the handler's reply is kept, so a null Data makes Get
                    // return null.
                    return GetItemHandler().GetChangesetTree(
                        repId,
                        csetId,
                        path,
                        TreeOptions.None).Data;
                });

            if (tree == null)
                return null;

            // Owners are resolved in one call for the root and all of its children, not one call
            // per node.
            Dictionary<SEID, string> owners = mSeidNameResolver.ResolveSeidNames(GetSeids(tree));

            // Children often share a branch, so Distinct sends each branch id once. Ids that the
            // server does not return are absent from the dictionary.
            Dictionary<long, string> branchNames = ObjectFinder.GetBranchNames(
                repId, GetBranchIds(tree).Distinct(), seid);

            return GetTreeItemModel(repoName, mSeidNameResolver, seid, tree, path, owners, branchNames);
        }

        static ItemModel GetTreeItemModel(
            string repoName,
            SeidNameResolver seidNameResolver,
            SEID seid,
            TreeNode tree,
            string path,
            Dictionary<SEID, string> owners,
            Dictionary<long, string> branchNames)
        {
            ItemModel result = GetNodeItemModel(repoName, seidNameResolver, seid, tree, owners, branchNames);
            // The root node's own name is replaced by the path the caller asked for.
            result.Item = path;

            if (!tree.HasChildren)
                return result;

            List<ItemModel> items = new List<ItemModel>();

            // Only one level is expanded and grandchildren are not visited, which matches the
            // nodes that GetSeids and GetBranchIds collected.
            foreach (TreeNode child in tree.Children)
                items.Add(GetNodeItemModel(repoName, seidNameResolver, seid, child, owners, branchNames));

            result.Children = items;

            return result;
        }

        static ItemModel GetNodeItemModel(
            string repoName,
            SeidNameResolver seidNameResolver,
            SEID seid,
            TreeNode node,
            Dictionary<SEID, string> owners,
            Dictionary<long, string> branchNames)
        {
            // Xlink nodes point to another repository, so they take their details from that
            // repository's changeset instead of from the owner and branch dictionaries.
            if (node is XlinkTreeNode)
                return GetXlinkItemModel(seidNameResolver, seid, (XlinkTreeNode)node);

            ItemModel result = new ItemModel();
            result.Item = node.Name;
            result.Repository = repoName;
            result.IsDirectory = node.IsDirectory();
            result.IsXlink = false;
            // A node without RevInfo has no revision details to show.
            if (node.RevInfo == null)
                return result;

            // These indexers throw if a node's owner or branch was not collected by GetSeids or
            // GetBranchIds.
            result.Owner = owners[node.RevInfo.Owner];
            result.Date = node.RevInfo.UtcTimeStamp;
            result.Branch = branchNames[node.RevInfo.BranchId];
            result.Changeset = (int)node.RevInfo.Changeset;
            result.Size = (int)node.RevInfo.Size;
            result.Revision = (int)node.RevInfo.Id;
            return result;
        }

        /// <summary>
        /// Builds an xlink entry as a directory whose owner, date, branch and changeset come from
        /// the linked changeset. It finds them through three dependent lookups: the repository by
        /// name, then the changeset by GUID in that repository, then the changeset's branch.
        /// </summary>
        static ItemModel GetXlinkItemModel(
            SeidNameResolver seidNameResolver,
            SEID seid,
            XlinkTreeNode xlinkNode)
        {
            ItemModel result = new ItemModel();
            result.Item = xlinkNode.Name;
            result.IsDirectory = true;
            result.IsXlink = true;

            // Xlinks that are not marked RelativeServer are not followed, and their owner and
            // branch read "unresolved".
            if (!xlinkNode.Xlink.RelativeServer)
            {
                result.Owner = "unresolved";
                result.Branch = "unresolved";
                return result;
            }

            RepositoryInfo targetRepInfo = AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetRepositoryHandler().GetRepositoryInfo(
                        xlinkNode.Xlink.RepSpec.Name);
                });

            // If the target repository or changeset cannot be found, the entry keeps only its name
            // and xlink flags.
            if (targetRepInfo == null)
                return result;

            ChangesetInfo csetInfo = AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetItemHandler().GetChangesetInfo(
                        targetRepInfo.Id,
                        xlinkNode.Xlink.ChangesetGuid);
                });

            if (csetInfo == null)
                return result;

            BranchInfo branchInfo = AuthenticatedCall.Run(
                seid,
                delegate()
                {
                    return GetBranchHandler().GetBranchInfo(
                        targetRepInfo.Id,
                        csetInfo.BranchId);
                });

            result.Owner = seidNameResolver.ResolveSeidName(csetInfo.Owner);
            result.Date = csetInfo.UtcTimeStamp;
            // A missing branch still yields a model, with an empty branch name.
            result.Branch = branchInfo != null ? branchInfo.BranchName : string.Empty;
            result.Changeset = (int)csetInfo.ChangesetId;
            result.Repository = targetRepInfo.Name;
            // An xlink has no size or revision of its own in this model, so both are zero.
            result.Size = 0;
            result.Revision = 0;
            return result;
        }

        /// <summary>
        /// Maps the spec to a changeset id. For "changeset" the name may be a GUID, which is looked
        /// up on the server, or a number that is used as is ("42" gives 42 with no lookup). For
        /// "branch" and "label" the result is the changeset that their info points to. A failed
        /// lookup or any other type gives -1.
        /// </summary>
        static long GetChangesetId(RepId repId,
            string name,
            string type,
            SEID seid)
        {
            if (type == "changeset")
            {
                Guid guid;
                if (Guid.TryParse(name, out guid))
                    return ObjectFinder.FindChangeset(repId, guid, seid)?.ChangesetId ?? -1L;
                // A name that is neither a GUID nor an integer makes Convert.ToInt64 throw instead
                // of returning -1.
                return Convert.ToInt64(name);
            }

            if (type == "branch")
                return ObjectFinder.FindBranch(repId, name, seid)?.Changeset ?? -1L;

            if (type == "label")
                return ObjectFinder.FindLabel(repId, name, seid)?.Changeset ?? -1L;

            return -1L;
        }

        /// <summary>
        /// Collects the owner of the root and of each direct child that has RevInfo, the same nodes
        /// that GetNodeItemModel reads from the owners dictionary. Duplicates are left in.
        /// </summary>
        static List<SEID> GetSeids(TreeNode tree)
        {
            List<SEID> result = new List<SEID>();

            if (tree.RevInfo != null)
                result.Add(tree.RevInfo.Owner);

            if (!tree.HasChildren)
                return result;

            foreach (TreeNode child in tree.Children)
            {
                if (child.RevInfo == null)
                    continue;
                result.Add(child.RevInfo.Owner);
            }

            return result;
        }

        /// <summary>
        /// Mirrors GetSeids for branch ids, and the caller removes the duplicates.
        /// </summary>
        static IEnumerable<long> GetBranchIds(TreeNode tree)
        {
            List<long> result = new List<long>();

            if (tree.RevInfo != null)
                result.Add(tree.RevInfo.BranchId);

            if (!tree.HasChildren)
                return result;

            foreach (TreeNode child in tree.Children)
            {
                if (child.RevInfo == null)
                    continue;
                result.Add(child.RevInfo.BranchId);
            }

            return result;
        }

        /// <summary>
        /// Each handler is looked up by service name on every call and cast to the expected
        /// interface.
        /// </summary>
        static IItemHandler GetItemHandler()
        {
            return (IItemHandler)ServiceGarage
                .Get().FindExternalService("ItemHandler");
        }

        static IRepositoryHandler GetRepositoryHandler()
        {
            return (IRepositoryHandler)ServiceGarage
                .Get().FindExternalService("RepositoryHandler");
        }

        static IBranchHandler GetBranchHandler()
        {
            return (IBranchHandler)ServiceGarage
                .Get().FindExternalService("BranchHandler");
        }

        /// <summary>
        /// Each query instance has one resolver, shared by Get and by the xlink path.
        /// </summary>
        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
