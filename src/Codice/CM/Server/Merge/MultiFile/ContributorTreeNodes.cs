/*
 * Caches parsed trees together with their text encodings, keyed by revision id. A conflict
 * contributes three trees (base, source, destination), and a modified difference contributes two
 * (base and new). A key's presence is also what AddedCandidateChecker uses to skip revisions that
 * were already handled. TreeNodeWithEncoding pairs a tree with the encoding of the file it was
 * parsed from.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.SemanticMerge;
using Codice.CM.SemanticMerge.MultiFile;
using Codice.Tree;
using System.Text;
using Difference = Codice.CM.Common.Merge.Difference;

namespace Codice.CM.Server.Merge.MultiFile
{
    public class ContributorTreeNodes
    {
        public int Count
        {
            get
            {
                return mTreeNodes.Count;
            }
        }

        public bool ContainsTreeNode(long revId)
        {
            return mTreeNodes.ContainsKey(revId);
        }

        public bool TryGetTreeNode(long revId, out TreeNodeWithEncoding treeNode)
        {
            return mTreeNodes.TryGetValue(revId, out treeNode);
        }

        public void AddTreeNode(long revId, TreeNodeWithEncoding treeNode)
        {
            // An id of -1 is ignored rather than stored, so lookups for -1 always miss.
            if (revId == -1)
                return;

            // Dictionary.Add throws on a revision id that is already present; it does not
            // overwrite.
            mTreeNodes.Add(revId, treeNode);
        }

        public void AddTreeNodesFromConflict(FileConflict conflict, SemanticMergeSource.FileTrees trees, Encoding baseEncoding, Encoding srcEncoding, Encoding dstEncoding)
        {
            // Each side's tree is paired with the encoding passed for that side.
            AddTreeNode(conflict.Base.Id, new TreeNodeWithEncoding(trees.Base, baseEncoding));
            AddTreeNode(conflict.Src.RevInfo.Id, new TreeNodeWithEncoding(trees.Src, srcEncoding));
            AddTreeNode(conflict.Dst.RevInfo.Id, new TreeNodeWithEncoding(trees.Dst, dstEncoding));
        }

        public void AddTreeNodesFromDifference(Difference difference, AddedDifferenceCandidatesCalculator.AddedDifferenceTrees trees)
        {
            AddTreeNode(difference.Base.Id, trees.SrcTree);
            AddTreeNode(difference.RevInfo.Id, trees.DstTree);
        }

        Dictionary<long, TreeNodeWithEncoding> mTreeNodes = new Dictionary<long, TreeNodeWithEncoding>();
    }

    public class TreeNodeWithEncoding
    {
        internal readonly TreeNode Node;
        internal readonly Encoding Encoding;

        internal TreeNodeWithEncoding(TreeNode node, Encoding encoding)
        {
            Node = node;
            Encoding = encoding;
        }
    }
}
