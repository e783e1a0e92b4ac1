/*
 * Provides graph data over id type T: a changeset's children and parent, both ends of a link, a
 * depth criterion with a range, and merge, cherry-pick and subtractive cherry-pick links that
 * leave a changeset.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    public interface IConnectedRevisionsProvider<T>
    {
        bool ExistsCset(T csetId);

        List<T> GetChildrenChangesetsOf(
            T csetId);

        T GetParentId(
            T csetId);

        T GetLinkSource(MergeLink lnk);
        T GetLinkDestination(MergeLink lnk);

        ulong GetDepthCriterion(T csetId);
        /// <summary>
        /// Takes no argument, so the range is a single value for the whole provider rather than one
        /// per changeset.
        /// </summary>
        ulong GetDepthConfidanceRange();

        List<MergeLink> FindMergeLinksFromChangeset(
            T csetId);

        List<MergeLink> FindCherryPickingLinksFromChangeset(
            T csetId);

        List<MergeLink> FindCherryPickingSubtractiveLinksFromChangeset(
            T csetId);

        /// <summary>
        /// As in ICommonAncestorProvider, generic T has no ==, so null and equality checks go
        /// through these members.
        /// </summary>
        T GetNullId();

        bool IsSameId(T csetIdA, T csetIdB);

        bool IsNullId(T csetId);
    }
}
