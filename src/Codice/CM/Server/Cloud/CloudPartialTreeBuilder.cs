/*
 * Builds a TreeNode tree under a root revision id, using only the supplied new child items and new
 * revisions, which are indexed by directory revision id and by revision id. The static Build
 * creates an instance, indexes the lists, stores the copied calculator and then walks
 * breadth-first from the root with a queue. Each child becomes one of four nodes: an xlink node, a
 * full node for a new revision, a node from the calculator when it reports the revision as copied,
 * or a ReferenceTreeNode that only points at the revision id. Only new directory revisions are
 * queued, so expansion stops at copied and referenced nodes.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

namespace Codice.CM.Server.Cloud
{
    public class CloudPartialTreeBuilder
    {
        /// <summary>
        /// Supplies nodes for revisions that are not in the new set; Build and ProcessChild call
        /// GetCopied only after IsCopied returns true for the same revision id.
        /// </summary>
        public interface ICopiedCalculator
        {
            bool IsCopied(long revId);

            TreeNode GetCopied(ChildItem childItem);
        }

        public static TreeNode Build(
            long rootRevId,
            List<ChildItem> newChildren,
            List<RevisionInfo> newRevs,
            ICopiedCalculator copiedCalculator)
        {
            CloudPartialTreeBuilder treeBuilder = new CloudPartialTreeBuilder();
            // Indexing and setting the calculator must both happen before the instance Build,
            // because the root and every child are looked up in the indexes and may consult the
            // calculator.
            treeBuilder.InitializeIndexes(newChildren, newRevs);
            treeBuilder.mCopiedCalculator = copiedCalculator;
            return treeBuilder.Build(rootRevId);
        }

        TreeNode Build(long rootRevId)
        {
            RevisionInfo revInfo = GetNewRevision(rootRevId);

            // A root missing from the new revisions is returned as a single node with no children
            // expanded: the calculator's copy if it reports one, otherwise a directory reference.
            // The ChildItem built for the copied case has an empty name and -1 for its other two
            // numeric arguments.
            if (revInfo == null)
            {
                if (mCopiedCalculator.IsCopied(rootRevId))
                    return mCopiedCalculator.GetCopied(
                        new ChildItem(string.Empty, -1, rootRevId, -1));
                else
                    return new ReferenceTreeNode(
                        string.Empty, rootRevId, EnumRevisionType.enDirectory);
            }

            TreeNode rootNode = new TreeNode(string.Empty, revInfo);

            Queue<TreeNode> pendingNodes = new Queue<TreeNode>();
            pendingNodes.Enqueue(rootNode);

            while(pendingNodes.Count > 0)
            {
                TreeNode current = pendingNodes.Dequeue();

                List<ChildItem> currentChildren = GetChildren(
                    current.RevInfo.Id);

                // A directory with no entries in the new child list keeps no children in the
                // result.
                if (currentChildren == null)
                    continue;

                foreach (ChildItem child in currentChildren)
                {
                    bool bNeedsChildrenProcessing;
                    TreeNode processedChild = ProcessChild(
                        child, out bNeedsChildrenProcessing);

                    current.AddChildWithoutChecks(processedChild);

                    if (bNeedsChildrenProcessing)
                        pendingNodes.Enqueue(processedChild);
                }
            }

            return rootNode;
        }

        TreeNode ProcessChild(ChildItem child, out bool bNeedsChildrenProcessing)
        {
            bNeedsChildrenProcessing = false;

            // Xlink entries are checked before revision lookup; they wrap a node without revision
            // info and are never queued.
            if (ChildXlink.IsChildXlinkInfo(child))
                return new XlinkTreeNode(new TreeNode(
                    child.Name, null, child.ItemFSProtection), ChildXlink.GetXlink(child));

            RevisionInfo newRev = GetNewRevision(child.FileRevisionId);

            if (newRev != null)
            {
                // Only new directories are expanded further; new files are leaves.
                bNeedsChildrenProcessing = (newRev.Type == EnumRevisionType.enDirectory);
                return new TreeNode(child.Name, newRev, child.ItemFSProtection);
            }

            // A child that is neither new nor copied falls through to a reference typed from the
            // child's directory flag, so its contents are never loaded here.
            if (mCopiedCalculator.IsCopied(child.FileRevisionId))
                return mCopiedCalculator.GetCopied(child);

            return new ReferenceTreeNode(child.Name, child.FileRevisionId,
                child.ItemFSProtection, child.IsDirectory ? 
                    EnumRevisionType.enDirectory :
                    EnumRevisionType.enBinaryFile);
        }

        RevisionInfo GetNewRevision(long revId)
        {
            RevisionInfo revInfo;
            if (!mRevisions.TryGetValue(revId, out revInfo))
                return null;

            return revInfo;
        }

        List<ChildItem> GetChildren(long revId)
        {
            List<ChildItem> result;
            if (!mChildren.TryGetValue(revId, out result))
                return null;

            return result;
        }

        void InitializeIndexes(List<ChildItem> newChildren, List<RevisionInfo> newRevs)
        {
            mChildren = IndexChildren(newChildren);
            mRevisions = IndexRevisions(newRevs);
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when two revisions share an Id, so duplicate ids
        /// in newRevs make the build fail.
        /// </summary>
        Dictionary<long, RevisionInfo> IndexRevisions(List<RevisionInfo> newRevs)
        {
            Dictionary<long, RevisionInfo> newRevsByRevId =
                new Dictionary<long, RevisionInfo>();

            // A null list gives an empty index, so every lookup misses and nodes become copies or
            // references.
            if (newRevs == null)
                return newRevsByRevId;

            foreach (RevisionInfo revInfo in newRevs)
                newRevsByRevId.Add(revInfo.Id, revInfo);

            return newRevsByRevId;
        }

        Dictionary<long, List<ChildItem>> IndexChildren(List<ChildItem> newChildren)
        {
            Dictionary<long, List<ChildItem>> childrenByRevId =
                new Dictionary<long, List<ChildItem>>();

            if (newChildren == null)
                return childrenByRevId;

            // Groups children under the directory revision that holds them, keeping input order
            // within each group; e.g. children A and B with DirectoryRevisionId 7 give
            // mChildren[7] = [A, B].
            foreach (ChildItem child in newChildren)
            {
                List<ChildItem> children;
                if(!childrenByRevId.TryGetValue(child.DirectoryRevisionId, out children))
                {
                    children = new List<ChildItem>();
                    childrenByRevId[child.DirectoryRevisionId] = children;
                }

                children.Add(child);
            }

            return childrenByRevId;
        }

        Dictionary<long, List<ChildItem>> mChildren;
        Dictionary<long, RevisionInfo> mRevisions;
        ICopiedCalculator mCopiedCalculator;
    }
}
