/*
 * Builds the MergeSource for merging inside the repository a writable xlink points to. It draws on
 * the container merge, the conflict and a resolver that maps an xlink to a changeset id. Source
 * and destination changesets are always resolved. The ancestor comes from manualAncestorCsetId
 * unless that is -1, in which case it is resolved only for interval or manual merges. Subtractive
 * merges swap roles, so the source becomes the base changeset and the ancestor the xlink's current
 * one. Restoring an xlink that has no base forces the Manual option.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using static Codice.CM.Common.Merge.Difference;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Merge
{
    public class ResolveWritableXlinkMergeSource
    {
        internal static MergeSource GetMergeSource(
            MergeSource containerMergeSource,
            WritableXlinkConflict conflict,
            RepositoryInfo xlinkRepInfo,
            long dstBranchId,
            long manualAncestorCsetId,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            MergeSource mergeSource = new MergeSource();
            mergeSource.ancestorCsetId = manualAncestorCsetId;
            mergeSource.mergeOptions = containerMergeSource.mergeOptions;

            mergeSource.repInfo = xlinkRepInfo;
            mergeSource.dstBrId = dstBranchId;

            mergeSource.srcCsetId = GetSourceChangesetId(
                containerMergeSource,
                mergeSource.repInfo,
                conflict.Src,
                xlinkCsetResolver);

            mergeSource.dstCsetId = GetDestinationChangesetId(
                mergeSource.repInfo,
                conflict,
                xlinkCsetResolver);

            // Any value other than -1 is used as the ancestor and returned directly, which skips
            // the restore check below.
            if (mergeSource.ancestorCsetId != -1)
                return mergeSource;

            // Example: a subtractive merge whose source has no base xlink gains Manual, so
            // NeedProvideAncestor is true and the ancestor is resolved from srcDiff.Xlink.
            if (IsRestoringDeletedXlink(mergeSource.mergeOptions, conflict))
                mergeSource.mergeOptions |= MergeOptions.Manual;

            if (NeedProvideAncestor(mergeSource.mergeOptions))
            {
                mergeSource.ancestorCsetId = GetAncestorChangesetId(
                    containerMergeSource,
                    mergeSource.repInfo,
                    conflict.Src,
                    xlinkCsetResolver);
            }

            return mergeSource;
        }

        static long GetSourceChangesetId(
            MergeSource containerSource,
            RepositoryInfo repInfo,
            DiffXlinkChanged srcDiff,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            MergeOptions options = containerSource.mergeOptions;
            if (MergeOptionsChecker.IsSubstractive(options))
                return GetBaseChangesetId(repInfo, srcDiff, xlinkCsetResolver);

            return xlinkCsetResolver.Resolve(repInfo, srcDiff.Xlink);
        }

        static long GetDestinationChangesetId(
            RepositoryInfo repInfo,
            WritableXlinkConflict conflict,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            // A copy merge takes the source's base changeset as destination, which is 0 for an
            // added source. Other merges read conflict.Dst, so it must not be null.
            if (conflict.IsCopyMerge)
                return GetBaseChangesetId(repInfo, conflict.Src, xlinkCsetResolver);

            return xlinkCsetResolver.Resolve(repInfo, conflict.Dst.Xlink);
        }

        static long GetAncestorChangesetId(
            MergeSource containerSource,
            RepositoryInfo repInfo,
            DiffXlinkChanged srcDiff,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            MergeOptions options = containerSource.mergeOptions;
            if (MergeOptionsChecker.IsSubstractive(options))
                return xlinkCsetResolver.Resolve(repInfo, srcDiff.Xlink);

            return GetBaseChangesetId(repInfo, srcDiff, xlinkCsetResolver);
        }

        static bool NeedProvideAncestor(MergeOptions options)
        {
            return MergeOptionsChecker.IsInterval(options) ||
                MergeOptionsChecker.IsManual(options);
        }

        static bool IsRestoringDeletedXlink(
            MergeOptions options,
            WritableXlinkConflict conflict)
        {
            if (!MergeOptionsChecker.IsSubstractive(options))
                return false;

            return conflict.Src.BaseXlink == null;
        }

        static long GetBaseChangesetId(
            RepositoryInfo repInfo,
            DiffXlinkChanged srcDiff,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            // An added source has no base xlink, so 0 is returned without calling the resolver.
            if (srcDiff.Status == DiffNodeStatus.Added)
                return 0;

            return xlinkCsetResolver.Resolve(repInfo, srcDiff.BaseXlink);
        }

        /// <summary>
        /// Maps an xlink to a changeset id in the given repository; every changeset id computed
        /// above comes from it, except 0 for an added source.
        /// </summary>
        public interface IResolveXlinkChangeset
        {
            long Resolve(RepositoryInfo repInfo, Xlink xlink);
        }
    }
}
