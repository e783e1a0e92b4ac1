/*
 * Removes cloaked items from a TreeNode tree and returns the resulting tree. CloakTree may first
 * put rules from a cloaked.conf child of the root ahead of the given rules, and then builds one
 * Filter from all of them. FindCloakedNodes walks the tree breadth-first, records each node's
 * parent under its ItemId and pushes every node whose path matches. CloakNodes then pops that
 * stack and removes matched nodes from parents supplied by a TreeNodeCloner built from the same
 * parent map. That map is the state shared by the two phases, so it must be filled before
 * CloakNodes runs.
 */
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.Commands;
using Codice.Client.Commands.Matcher;

namespace Codice.CM.Server.Cloaked
{
    public static class TreeCloaker
    {
        /// <summary>
        /// cmPath is the requested path, where "/" means the whole tree, and mountPath "/" means no
        /// prefix; returns null only when a partial request is itself cloaked.
        /// </summary>
        public static TreeNode CloakTree(
            RepId repId,
            TreeNode tree,
            string cmPath,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions options)
        {
            if (tree == null)
                return null;

            // The elapsed time is logged in finally, so early returns and exceptions are timed as
            // well.
            int startTime = System.Environment.TickCount;

            try
            {
                // Rules from cloaked.conf are read on the server only when the options lack
                // WkCloakedRulesFromClient.
                if (NeedLoadWkRules(options))
                    cloakedRules = LoadWkRules(repId, tree, cloakedRules);

                // With no rules at all, the input tree is returned untouched.
                if (cloakedRules.Count == 0)
                    return tree;

                Filter cloakedFilter = BuildCloakedFilter(
                    cloakedRules, IsCaseInsesitiveMatching(options));
                // Taken before the mount prefix is applied, so it reflects the path the caller
                // asked for.
                bool bIsFullTree = cmPath == "/";

                // For example, with mountPath "/lib", cmPath "/" becomes "/lib" and cmPath "/src"
                // becomes "/lib/src"; rules are matched against these mounted paths.
                if (mountPath != "/")
                    cmPath = (cmPath == "/") ? mountPath : mountPath + cmPath;

                // A childless full tree is returned even if it matches, while a single requested
                // item that matches is hidden by returning null.
                if (!tree.HasChildren)
                {
                    if (bIsFullTree)
                        return tree;

                    return PathMatcher.Match(cloakedFilter, cmPath) ? null : tree;
                }

                // Keyed by ItemId as object; FindCloakedNodes stores null for the root.
                Dictionary<object, TreeNode> parentByItemId = new Dictionary<object, TreeNode>();
                Stack<TreeNode> cloakedNodes = FindCloakedNodes(
                    tree, cmPath, cloakedFilter, parentByItemId);

                if (cloakedNodes.Count == 0)
                    return tree;

                // Only reached when at least one node matched.
                return CloakNodes(tree, bIsFullTree, cloakedNodes, parentByItemId);
            }
            finally
            {
                mLog.InfoFormat("Rep:{0} - Cloak tree in {1} ms", repId, System.Environment.TickCount - startTime);
            }
        }

        static TreeNode CloakNodes(
            TreeNode tree,
            bool bIsFullTree,
            Stack<TreeNode> cloakedNodes,
            Dictionary<object, TreeNode> originalParentsByItemId)
        {
            // The cloner is given the parent map so it can find the ancestors of any node it
            // copies.
            TreeNodeCloner cloner = new TreeNodeCloner(originalParentsByItemId);
            while (cloakedNodes.Count > 0)
            {
                // Nodes were pushed in breadth-first order with the root first, so deeper nodes
                // pop before their ancestors and the root pops last.
                TreeNode nodeToRemove = cloakedNodes.Pop();

                // A matched directory is removed only once it is empty; its clone is checked,
                // because removals below it happen on the clone. If /src matches but its child
                // /src/b does not, /src stays and keeps b.
                if (nodeToRemove.HasChildren)
                {
                    if (cloner.IsClonedNode(nodeToRemove))
                        nodeToRemove = cloner.GetClonedNode(nodeToRemove);

                    if (nodeToRemove.HasChildren)
                        continue;
                }

                TreeNode originalParent;
                if (!originalParentsByItemId.TryGetValue(
                        nodeToRemove.ItemId, out originalParent))
                {
                    // Every node pushed by FindCloakedNodes has an entry here, including the root,
                    // whose entry is null.
                    throw new System.NotSupportedException(string.Format(
                        "Parent not found for {0}", nodeToRemove.ItemId));
                }

                // A null parent marks the root. For a partial request the whole requested subtree
                // is cloaked, so null is returned; for the full tree the emptied root is returned
                // instead of being removed.
                if (originalParent == null)
                {
                    if (!bIsFullTree)
                        return null;
                    return nodeToRemove;
                }

                // The removal is applied to the node the cloner returns for the original parent,
                // not to originalParent itself.
                TreeNode clonedParent = cloner.GetClonedNode(originalParent);
                clonedParent.RemoveChild(nodeToRemove);
            }

            // When no removal produced a clone of the root, the input tree object is returned.
            if (!cloner.IsClonedNode(tree))
                return tree;

            return cloner.GetClonedNode(tree);
        }

        /// <summary>
        /// Pairs a queued directory node with its path, so that child paths are built by
        /// concatenation instead of by walking back up the parents.
        /// </summary>
        class DirInfo
        {
            internal DirInfo(string cmPath, TreeNode node)
            {
                mCmPath = cmPath;
                mNode = node;
            }

            internal string CmPath { get { return mCmPath; } }
            internal TreeNode Node { get { return mNode; } }

            TreeNode mNode;
            string mCmPath;
        }

        static Stack<TreeNode> FindCloakedNodes(
            TreeNode tree,
            string cmPath,
            Filter cloakedFilter,
            Dictionary<object, TreeNode> parentByItemId)
        {
            // The root's null parent is what CloakNodes uses to recognise it.
            parentByItemId[tree.ItemId] = null;

            Queue<DirInfo> q = new Queue<DirInfo>();
            // "/" becomes an empty prefix, so children get "/name" rather than "//name".
            q.Enqueue(new DirInfo(cmPath == "/" ? string.Empty : cmPath, tree));

            Stack<TreeNode> cloakedNodes = new Stack<TreeNode>();

            // The root is tested against the full requested path and, when it matches, pushed
            // first so that it pops last.
            if (PathMatcher.Match(cloakedFilter, cmPath))
                cloakedNodes.Push(tree);

            while (q.Count > 0)
            {
                DirInfo diri = q.Dequeue();

                // Children are visited last to first; this sets the order of nodes on the stack
                // within a level.
                for (int i = diri.Node.ChildrenCount - 1; i >=0 ; i--)
                {
                    TreeNode child = diri.Node.GetChild(i);
                    // Recorded for every child, matched or not, because CloakNodes and the cloner
                    // look parents up in this map.
                    parentByItemId[child.ItemId] = diri.Node;

                    // For example, "/lib/src" + "/" + "a.c" gives "/lib/src/a.c".
                    string childPath = diri.CmPath + "/" + child.Name;
                    if (IsCloaked(childPath, child, cloakedFilter))
                        cloakedNodes.Push(child);

                    // Only nodes with children are queued; leaves need no further visit.
                    if (child.HasChildren)
                        q.Enqueue(new DirInfo(childPath, child));
                }
            }

            return cloakedNodes;
        }

        static bool IsCloaked(string path, TreeNode node, Filter cloakedFilter)
        {
            // When the filter has any exception rules, xlink nodes are never reported as cloaked.
            if (!cloakedFilter.Exceptions.IsEmpty && XlinkTreeNode.IsXlinkNode(node))
                return false;

            return PathMatcher.Match(cloakedFilter, path);
        }

        static Filter BuildCloakedFilter(
            List<string> cloakedRules, bool bIsCaseInsensitiveMatching)
        {
            // Case-insensitive matching uses OrdinalIgnoreCase for both the comparer and the
            // comparison and passes true; otherwise it uses Ordinal and passes false.
            Filter res = bIsCaseInsensitiveMatching ? 
                new Filter(System.StringComparer.OrdinalIgnoreCase, System.StringComparison.OrdinalIgnoreCase, true) :
                new Filter(System.StringComparer.Ordinal, System.StringComparison.Ordinal, false);

            foreach (string rule in cloakedRules)
                res.AddRule(rule);
            return res;
        }

        static bool NeedLoadWkRules(CloakedOptions options)
        {
            return (options & CloakedOptions.WkCloakedRulesFromClient) == 0;
        }

        static bool IsCaseInsesitiveMatching(CloakedOptions options)
        {
            return (options & CloakedOptions.CaseInsensitiveMatching) == CloakedOptions.CaseInsensitiveMatching;
        }

        static List<string> LoadWkRules(
            RepId repId, TreeNode tree, List<string> cloakedRules)
        {
            // Only the direct children of the given tree are searched.
            TreeNode cloakedNode = tree.GetChildByName("cloaked.conf");

            if (cloakedNode == null || cloakedNode.RevInfo == null)
                return cloakedRules;

            // Only text and binary file revisions are read; any other revision type leaves the
            // rules unchanged.
            if ((cloakedNode.RevInfo.Type != EnumRevisionType.enTextFile)
                && (cloakedNode.RevInfo.Type != EnumRevisionType.enBinaryFile))
                return cloakedRules;

            if (cloakedNode.RevInfo.Size == 0)
                return cloakedRules;

            // The rules are read from the revision data identified by RevInfo.Id.
            List<string> wkCloakedRules = CloakedRulesLoader.LoadRules(
                repId, cloakedNode.RevInfo.Id);

            if (wkCloakedRules == null)
                return cloakedRules;

            // The cloaked.conf rules come first, followed by the rules passed in.
            wkCloakedRules.AddRange(cloakedRules);
            return wkCloakedRules;
        }

        static ILog mLog = LogManager.GetLogger("Cloaked");
    }
}
