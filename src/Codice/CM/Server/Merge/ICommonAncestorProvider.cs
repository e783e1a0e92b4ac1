/*
 * Provides graph data over id type T for ancestor searches: existence, branch, depth, parent, link
 * source, and merge links into a changeset. It adds null, root and equality helpers, and inherits
 * run-time additions from IDynamicMergeInfoProvider.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    public interface ICommonAncestorProvider<T> : IDynamicMergeInfoProvider
    {
        bool ExistsCset(T csetId);

        bool IsSameBranch(T srcCsetId, T dstCsetId);

        T GetBranchId(T csetId);

        ulong GetDepthCriterion(T csetId);

        T GetLinkSource(MergeLink link);

        T GetParentId(T csetId);

        /// <summary>
        /// An unconstrained generic T has no == operator, so callers test for null and compare ids
        /// through these members.
        /// </summary>
        T GetNullId();

        bool IsNullId(T csetId);

        bool IsSameId(T csetIdA, T csetIdB);

        T GetRootId();

        List<MergeLink> FindMergeLinksToChangeset(
            T csetId);
    }
}
