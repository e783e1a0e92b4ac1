/*
 * Answers merge-connection questions about a merge source: its common ancestors, whether source
 * and destination are already connected, whether an interval is valid and whether a subtraction
 * was already applied. It answers each one by choosing, from the merge options, which changeset
 * ids to pass to helpers obtained from the connections provider. The provider is the one source of
 * graph data: it supplies the parent lookup, the ancestor data and the connected-revisions data,
 * and it also receives new virtual ancestors and merge links. The ancestor calculator and the
 * connectivity checker are built on first use and then reused for every later call on the same
 * instance.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Merge
{
    public class CalculateConnections
    {
        public CalculateConnections(MergeStrategy strategy, MergeConnectionsProvider dataProvider)
        {
            mStrategy = strategy;
            mMergeConnectionsProvider = dataProvider;
        }

        /// <summary>
        /// The order of checks decides the answer. Manual or interval options return the caller's
        /// ancestorCsetId as the only ancestor, even when cherrypick is also set. Cherrypick alone
        /// returns the source changeset's parent. Otherwise the strategy-selected calculator
        /// searches the graph between source and destination.
        /// </summary>
        internal System.Collections.Generic.List<long> CalculateCommonAncestors(MergeSource mergeSource)
        {
            if (IsCustomAncestor(mergeSource.mergeOptions))
            {
                var result = new System.Collections.Generic.List<long>(1);
                result.Add(mergeSource.ancestorCsetId);

                return result;
            }

            if (IsDeltaMerge(mergeSource.mergeOptions))
            {
                var result = new System.Collections.Generic.List<long>();
                long parent = mMergeConnectionsProvider.GetParent(mergeSource.srcCsetId);
                result.Add(parent);

                return result;
            }

            return GetCommonAncestorCalculator().GetCommonAncestors(
                mergeSource.srcCsetId, mergeSource.dstCsetId);
        }

        /// <summary>
        /// With the interval option the check spans ancestor to source against the destination;
        /// otherwise merge links are followed only when cherrypick is enabled.
        /// </summary>
        internal bool Connected(MergeSource mergeSource)
        {
            if (IsMergeOptionEnabled(mergeSource, MergeOptions.Interval))
            {
                return GetConnectedRevisionsChecker().IsIntervalParentOf(
                    mergeSource.ancestorCsetId, mergeSource.srcCsetId, mergeSource.dstCsetId);
            }

            bool includeMergelinks = IsMergeOptionEnabled(mergeSource, MergeOptions.Cherrypick);

            return GetConnectedRevisionsChecker().IsChangesetParentOf(
                mergeSource.srcCsetId, mergeSource.dstCsetId, includeMergelinks);
        }

        internal bool IsValidInterval(MergeSource mergeSource)
        {
            return GetConnectedRevisionsChecker().IsChangesetDirectParentOf(
                mergeSource.ancestorCsetId, mergeSource.srcCsetId);
        }

        internal bool IsAlreadySubtracted(MergeSource mergeSource)
        {
            if (IsMergeOptionEnabled(mergeSource, MergeOptions.Interval))
            {
                return GetConnectedRevisionsChecker().IsIntervalAlreadySubtracted(
                    mergeSource.ancestorCsetId, mergeSource.srcCsetId, mergeSource.dstCsetId);
            }

            return GetConnectedRevisionsChecker().IsChangesetAlreadySubtracted(
                mergeSource.srcCsetId, mergeSource.dstCsetId);
        }

        static bool IsCustomAncestor(MergeOptions options)
        {
            if (MergeOptionsChecker.IsManual(options))
                return true;

            if (MergeOptionsChecker.IsInterval(options))
                return true;

            return false;
        }

        static bool IsDeltaMerge(MergeOptions options)
        {
            return MergeOptionsChecker.IsCherrypick(options);
        }

        internal long AddVirtualAncestorCset(long ancestor0, long ancestor1)
        {
            return mMergeConnectionsProvider.AddVirtualAncestorCset(ancestor0, ancestor1);
        }

        internal void AddMergeLink(MergeLink link)
        {
            mMergeConnectionsProvider.AddMergeLink(link);
        }

        /// <summary>
        /// True only when every bit of option is set, so an option made of several flags needs all
        /// of them.
        /// </summary>
        bool IsMergeOptionEnabled(MergeSource mergeSource, MergeOptions option)
        {
            return (mergeSource.mergeOptions & option) == option;
        }

        /// <summary>
        /// Built from the provider's connected-revisions data on the first call; later calls reuse
        /// the same checker.
        /// </summary>
        ConnectedRevisions<long> GetConnectedRevisionsChecker()
        {
            if (mConnectedRevisionsChecker == null)
                mConnectedRevisionsChecker = new ConnectedRevisions<long>(GetConnectionRevisionsProvider());

            return mConnectedRevisionsChecker;
        }

        ICommonAncestor<long> GetCommonAncestorCalculator()
        {
            if (mCommonAncestorCalculator == null)
                mCommonAncestorCalculator = BuildCommonAncestorCalculator();

            return mCommonAncestorCalculator;
        }

        ICommonAncestorProvider<long> GetCommonAncestorProvider()
        {
            return mMergeConnectionsProvider.GetCommonAncestorProvider();
        }

        IMergeConnectedRevisionsProvider<long> GetConnectionRevisionsProvider()
        {
            return mMergeConnectionsProvider.GetConnectedRevisionsProvider();
        }

        /// <summary>
        /// The Weight strategy selects WeightCommonAncestor; every other strategy value falls back
        /// to RecursiveCommonAncestor.
        /// </summary>
        ICommonAncestor<long> BuildCommonAncestorCalculator()
        {
            if (mStrategy == MergeStrategy.Weight)
                return new WeightCommonAncestor<long>(GetCommonAncestorProvider());

            return new RecursiveCommonAncestor<long>(GetCommonAncestorProvider());
        }

        MergeStrategy mStrategy;
        MergeConnectionsProvider mMergeConnectionsProvider;
        ICommonAncestor<long> mCommonAncestorCalculator;
        ConnectedRevisions<long> mConnectedRevisionsChecker;
    }
}
