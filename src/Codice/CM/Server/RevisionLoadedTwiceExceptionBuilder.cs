/*
 * Builds the exception for a revision that appears at two places in a tree. It walks the whole
 * tree from the root, collects the path of every node whose revision id matches, sorts those paths
 * so the outcome doesn't depend on child order, and passes the first two to the exception.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    public static class RevisionLoadedTwiceExceptionBuilder
    {
        public static CmRevisionLoadedTwiceOnTreeException Build(
            long revId,
            long csetId,
            TreeNode rootNode)
        {
            IList<string> result = GetLoadedTwiceRevisionCmPaths(revId, rootNode);
            
            // At least two matching nodes are required; with fewer, indexing result[1] throws
            // ArgumentOutOfRangeException.
            return new CmRevisionLoadedTwiceOnTreeException(
                revId, csetId, result[0], result[1]);
        }

        static IList<string> GetLoadedTwiceRevisionCmPaths(
            long revId,
            TreeNode resultTree)
        {
            List<string> result = new List<string>();

            FillLoadedTwiceRevisionCmPaths(
                revId, string.Empty, resultTree, result);

            // Get a deterministic result
            result.Sort();

            return result;
        }

        static void FillLoadedTwiceRevisionCmPaths(
            long revId,
            string nodeCmPath,
            TreeNode node,
            IList<string> conflictPaths)
        {
            if (node.RevInfo != null)
            {
                if (node.RevInfo.Id == revId)
                    conflictPaths.Add(nodeCmPath);
            }

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                // Paths are names joined with '/' below the root, so the root has the empty path
                // and a child named 'a' under it gets '/a'.
                string childCmPath = nodeCmPath + "/" + child.Name;

                FillLoadedTwiceRevisionCmPaths(
                    revId, childCmPath, child, conflictPaths);
            }
        }
    }
}
