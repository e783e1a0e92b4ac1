/*
 * Resolves a conflict on a writable xlink by building a merge source inside the linked repository
 * and calculating that nested merge. ResolveConflict first finds the xlink's repository. It then
 * maps the container's destination branch to the matching branch there and builds the merge source
 * through ResolveWritableXlinkMergeSource, using a resolver that turns changeset GUIDs into ids.
 * Finally it asks the item handler for the merge result. Missing branches, changesets or
 * repositories raise CmException.
 */
using System;
using System.Collections;
using System.IO;
using MergeSource=Codice.CM.Common.MergeSource;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Common.Xlinks;
using Codice.Utils;
using TreeNode = Codice.CM.Common.Tree.TreeNode;

namespace Codice.CM.Server.Merge
{
    internal static class WritableXlinkConflictResolver
    {
        /// <summary>
        /// -1 marks no branch and no changeset. The nested merge source is always built with
        /// NO_CHANGESET, and a container with no destination branch gives NO_BRANCH for the xlink
        /// too.
        /// </summary>
        const long NO_BRANCH = -1;
        const long NO_CHANGESET = -1;

        internal static SolvedWritableXlinkConflict ResolveConflict(
            MergeSource mergeSource,
            WritableXlinkConflict conflict,
            string parentPath,
            IBranchHandler brHandler,
            IItemHandler itemHandler)
        {
            MergeSource solvedMergeSource = GetMergeSource(
                mergeSource,
                conflict,
                brHandler,
                itemHandler);

            CalculateMergeResult solvedMerge =
                itemHandler.InternalCalculateMergeToForXlink(solvedMergeSource);

            // The destination diff's path is used when present; otherwise the source diff is read,
            // which must then be non-null. The final path is plain concatenation, so parentPath
            // must carry any separator.
            string path = conflict.DstDiff != null ?
                conflict.DstDiff.Path : conflict.SrcDiff.Path;

            return new SolvedWritableXlinkConflict(
                conflict, solvedMergeSource, solvedMerge, parentPath + path);
        }

        internal static DiffXlinkChanged GetResultDiff(
            WritableXlinkConflict conflict)
        {
            IList operationsToApply = conflict.GetOperationsToApply();

            // Only the first operation to apply is considered, and only when it is a
            // DiffXlinkChanged; in every other case the result is null.
            if (operationsToApply == null ||
                operationsToApply.Count == 0)
                return null;

            return operationsToApply[0] as DiffXlinkChanged;
        }

        internal class ResolveChangesetXlink :
            ResolveWritableXlinkMergeSource.IResolveXlinkChangeset
        {
            internal ResolveChangesetXlink(IItemHandler itemHandler)
            {
                mItemHandler = itemHandler;
            }

            /// <summary>
            /// Turns the xlink's changeset GUID into a numeric changeset id in the given
            /// repository, and throws CS_NOT_FOUND if there is none.
            /// </summary>
            long ResolveWritableXlinkMergeSource.IResolveXlinkChangeset.Resolve(
                RepositoryInfo repInfo, Xlink xlink)
            {
                ChangesetInfo csInfo =
                    mItemHandler.GetChangesetInfo(repInfo.Id, xlink.ChangesetGuid);

                if (csInfo == null)
                    throw new CmException("CS_NOT_FOUND", xlink.ChangesetGuid);

                return csInfo.ChangesetId;
            }

            IItemHandler mItemHandler;
        }

        static MergeSource GetMergeSource(
            MergeSource containerMergeSource,
            WritableXlinkConflict conflict,
            IBranchHandler brHandler,
            IItemHandler itemHandler)
        {
            // The xlink repository is resolved first because the branch lookup and the changeset
            // lookup below both run against it.
            RepositoryInfo xlinkRepInfo =
                GetWritableXlinkConflictRepositoryInfo(
                    containerMergeSource.repInfo, conflict);

            long dstBrId = GetDestinationBranchId(
                xlinkRepInfo,
                containerMergeSource,
                conflict,
                brHandler,
                itemHandler);

            MergeSource xlinkMergeSource =
                ResolveWritableXlinkMergeSource.GetMergeSource(
                    containerMergeSource,
                    conflict,
                    xlinkRepInfo,
                    dstBrId,
                    NO_CHANGESET,
                    new ResolveChangesetXlink(itemHandler));

            return xlinkMergeSource;
        }

        static long GetDestinationBranchId(
            RepositoryInfo xlinkRepInfo,
            MergeSource source,
            WritableXlinkConflict conflict,
            IBranchHandler brHandler,
            IItemHandler itemHandler)
        {
            // Without a destination branch in the container merge, no lookups are made and no
            // exceptions can come from this step.
            if (source.dstBrId == NO_BRANCH)
                return NO_BRANCH;

            // The container's destination branch must exist; it is passed twice to the branch
            // expander.
            BranchInfo brInfo = brHandler.GetBranchInfo(source.repInfo.Id, source.dstBrId);

            if (brInfo == null)
            {
                throw new CmException("BR_NOT_FOUND",
                    string.Format("br:{0}@{1}", source.dstBrId, source.repInfo.GetRepSpec()));
            }

            Xlink resultXlink = GetXlinkForDestinationBranch(conflict);

            // The GUID is resolved in the xlink's repository, not the container's.
            ChangesetInfo csInfo =
                itemHandler.GetChangesetInfo(xlinkRepInfo.Id, resultXlink.ChangesetGuid);

            if (csInfo == null)
                throw new CmException("CS_NOT_FOUND",
                    string.Format("cs:{0}@{1}", resultXlink.ChangesetGuid, xlinkRepInfo.GetRepSpec()));

            string path = String.Empty;

            // Expands the xlink on the container's destination branch into the matching branch of
            // the linked repository.
            BranchInfo xlinkBranchInfo = XlinkBranchExpander.GetXlinkExpansionBranchInfo(
                    xlinkRepInfo, path, GetXlinkForDestinationBranch(conflict),
                    csInfo.ChangesetId, brInfo, brInfo, false, null,
                    brHandler, itemHandler);

            if (xlinkBranchInfo != null)
                return xlinkBranchInfo.BranchId;

            // If the expander finds no branch, the nested merge has no destination branch.
            return NO_BRANCH;
        }

        /// <summary>
        /// Order of preference: the xlink from the resolved change, then the destination side's
        /// xlink, then the source base xlink, then the source xlink. For example, with no
        /// operations and a null Dst, a non-null Src.BaseXlink is returned.
        /// </summary>
        static Xlink GetXlinkForDestinationBranch(WritableXlinkConflict conflict)
        {
            DiffXlinkChanged resultDiff = GetResultDiff(conflict);
            
            if (resultDiff != null)
                return resultDiff.Xlink;

            if (conflict.Dst != null)
                return conflict.Dst.Xlink;

            if (conflict.Src.BaseXlink != null)
                return conflict.Src.BaseXlink;

            return conflict.Src.Xlink;
        }

        static RepositoryInfo GetWritableXlinkConflictRepositoryInfo(
            RepositoryInfo parentRepInfo,
            WritableXlinkConflict conflict)
        {
            // Copy merges read the source side's xlink; other merges read the destination side,
            // which must then be non-null.
            Xlink xlink = conflict.IsCopyMerge ? conflict.Src.Xlink : conflict.Dst.Xlink;

            // Only xlinks to a relative server are supported; anything else throws a plain
            // Exception, not a CmException.
            if (!xlink.RelativeServer)
                throw new Exception("merge-to only can work with relative server");

            // For a relative repository, the container's repository info is returned as it is.
            if (xlink.RelativeRepository)
                return parentRepInfo;

            // Otherwise the repository is looked up by name through the RepositoryHandler service,
            // and REP_NOT_FOUND is thrown if it is absent.
            IRepositoryHandler repHandler = (IRepositoryHandler)
                ServiceGarage.Get().FindExternalService(
                "RepositoryHandler");

            RepositoryInfo xlinkRepInfo = repHandler.GetRepositoryInfo(xlink.RepSpec.Name);

            if (xlinkRepInfo == null)
                throw new CmException("REP_NOT_FOUND", xlink.RepSpec.Name);

            return xlinkRepInfo;
        }
    }
}
