/*
 * Merge resolver that accepts exactly one ancestor changeset and uses its tree as the common
 * ancestor, leaving the rest of resolution to MergeResolver.
 */
using System.Collections.Generic;
using MergeSource=Codice.CM.Common.MergeSource;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    public class WeightMergeResolver : MergeResolver
    {
        public WeightMergeResolver(
            MergeSource mergeSource,
            ITreeProvider treeProvider,
            ITreeRevisionProvider treeRevProvider)
            : base(mergeSource, treeProvider, treeRevProvider)
        {
        }

        protected override TreeNode GetAncestorTree(
            long[] ancestorCsetIds, MergeResult mergeResult,
            Dictionary<long, TreeNode> indexedTrees)
        {
            CmAssert.AssertIsNotNull(ancestorCsetIds);
            // A merge with several ancestors fails this assertion instead of having them combined.
            // The single id is then looked up through GetTree with the shared index.
            CmAssert.AssertTrue(ancestorCsetIds.Length == 1);

            return GetTree(ancestorCsetIds[0], indexedTrees);
        }
    }
}
