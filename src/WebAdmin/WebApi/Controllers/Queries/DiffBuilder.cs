/*
 * Builds the list of changed files between two changesets, grouped by status, including changes
 * inside xlinked repositories. BuildDiff runs a server diff through AuthenticatedCall and turns
 * non-xlink differences into DiffRevisionModel entries. It then passes the xlink differences to
 * GetXlinkDiffs, which walks them breadth-first with a queue. Each xlink is resolved to its target
 * repository and changesets and recorded as an entry of its own. When its content changed, the
 * target repository is diffed between the old and new changesets, which yields more file entries
 * and child xlinks whose paths are prefixed with the parent's path. Server handlers are fetched by
 * name from ServiceGarage on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Interfaces;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class DiffBuilder
    {
        /// <summary>
        /// The server diff and the whole xlink walk run before this method returns. The top-level
        /// file models and the grouping are deferred LINQ, so they are built when the caller
        /// enumerates the result, and again on each further enumeration.
        /// </summary>
        internal static IEnumerable<DiffCategoryModel> BuildDiff(
            RepId repId, string repName, long srcCsetId, long dstCsetId, SEID seid)
        {
            IItemHandler itemHandler = GetItemHandler();

            var diffs = RunDiff(seid, repId, srcCsetId, dstCsetId, itemHandler);

            // Top-level files get an empty base path and the requested repository's name.
            IEnumerable<DiffRevisionModel> diffRevisions =
                BuildDiffRevisions(diffs, repName, string.Empty);

            // In this loop we do a tree walk for each xlink in the current changeset diff.
            diffRevisions = diffRevisions.Concat(GetXlinkDiffs(
                repId, seid, repName, FilterDiffXlink(diffs), srcCsetId, dstCsetId, itemHandler));

            // After calculating all the diffs, we group them by status
            return diffRevisions
                .GroupBy(diff => diff.Status)
                .Select(group => new DiffCategoryModel
                {
                    Name = group.Key.ToString(),
                    Files = group
                });
        }

        /// <summary>
        /// The diff runs under the caller's SEID with no modifiers. The server's data collection is
        /// exposed as a sequence of Difference.
        /// </summary>
        static IEnumerable<Difference> RunDiff(
            SEID seid, RepId repId, long srcCsetId, long dstCsetId, IItemHandler itemHandler)
        {
            DiffResult result = AuthenticatedCall.Run(
                seid, () => itemHandler.Diff(repId, srcCsetId, dstCsetId, DiffModifiers.None));
            return result.Diffs.Data.Cast<Difference>();
        }

        static IEnumerable<DiffRevisionModel> GetXlinkDiffs(
            RepId repId,
            SEID seid,
            string baseRepoName,
            IEnumerable<DiffXlinkChanged> diffXlinks,
            long srcCsetId,
            long dstCsetId,
            IItemHandler itemHandler)
        {
            List<DiffRevisionModel> result = new List<DiffRevisionModel>();

            IRepositoryHandler repositoryHandler = GetRepositoryHandler();
            // Both handlers are fetched once and reused for every xlink in the walk.
            IBranchHandler branchHandler = GetBranchHandler();

            // First element is the xlink we check, second is general information about
            // the xlink "tree" that we walk while doing the diff. The general information
            // includes the destination and source changesets, so we keep track of them
            Queue<Tuple<DiffXlinkChanged, XlinkDiffTreeInfo>> queue = new Queue<Tuple<DiffXlinkChanged, XlinkDiffTreeInfo>>(
                diffXlinks.Select(
                diffXlink => new Tuple<DiffXlinkChanged, XlinkDiffTreeInfo>(
                    diffXlink, 
                    new XlinkDiffTreeInfo
                    {
                        ParentRepoName = baseRepoName,
                        ParentSrcCset = srcCsetId,
                        ParentDstCset = dstCsetId
                    })));

            // Breadth-first: all xlinks of one level are handled before their children. The loop
            // ends once no dequeued xlink yields further xlinks.
            while (queue.Count > 0)
            {
                var parentInfoAndXlink = queue.Dequeue();
                DiffXlinkChanged xlink = parentInfoAndXlink.Item1;

                // Resolution always receives the top-level repId even for nested xlinks. Only the
                // changeset diff below uses the linked repository's id.
                ResolvedXlinkInfo resolvedXlinkInfo = ResolveXlink(
                    repId, seid, xlink, itemHandler, repositoryHandler, branchHandler);

                // Every xlink gets its own entry, even when it could not be resolved or is not
                // walked into.
                result.Add(BuildXlinkDifference(parentInfoAndXlink.Item2, xlink, resolvedXlinkInfo));

                // The walk only enters an xlink that has a base xlink, was resolved, and reports
                // changed content. Otherwise only the entry above is kept.
                if (xlink.BaseXlink != null
                    && resolvedXlinkInfo.IsSolved
                    && xlink.IsContentChanged)
                {
                    // Both changeset GUIDs are looked up in the map from ResolveXlink. The
                    // dictionary indexer throws KeyNotFoundException if either is absent.
                    long oldSrcCset = resolvedXlinkInfo.ChangesetIds[xlink.BaseXlink.ChangesetGuid];
                    long newSrcCset = resolvedXlinkInfo.ChangesetIds[xlink.Xlink.ChangesetGuid];

                    // Do a full "semi-recursive" diff
                    IEnumerable<Difference> diffs = RunDiff(
                        seid, resolvedXlinkInfo.RepId, oldSrcCset, newSrcCset, itemHandler);

                    // An empty diff means no file entries and no child xlinks to queue. The
                    // xlink's own entry has already been added.
                    if (diffs.Count() == 0)
                    {
                        continue;
                    }

                    // Files inside the xlink carry the linked repository's name, and their paths
                    // are prefixed with the xlink's full path.
                    result.AddRange(
                        BuildDiffRevisions(diffs, xlink.Xlink.RepSpec.Name, xlink.Path));

                    // The Select runs lazily during the foreach below and mutates each child
                    // object in place. Example: parent path /dir1/dir2 and child /dir3 give
                    // /dir1/dir2/dir3.
                    IEnumerable<DiffXlinkChanged> xlinksInDiff = FilterDiffXlink(diffs)
                        .Select(childXlink => SetDiffXlinkBasePath(childXlink, xlink));

                    foreach (DiffXlinkChanged childXlink in xlinksInDiff)
                    {
                        // The child's context records the parent xlink's path and repository and
                        // the old and new changesets diffed inside it. BuildXlinkDifference later
                        // uses these to strip the prefix and fill in changesets.
                        queue.Enqueue(new Tuple<DiffXlinkChanged, XlinkDiffTreeInfo>(
                            childXlink,
                            new XlinkDiffTreeInfo
                            {
                                ParentPath = xlink.Path,
                                ParentRepoName = xlink.Xlink.RepSpec.Name,
                                ParentSrcCset = oldSrcCset,
                                ParentDstCset = newSrcCset
                            }));
                    } 
                }
            }

            return result;
        }

        /// <summary>
        /// Status comes from the shared GetStatus, so an unsupported status throws here too. An
        /// added xlink gets -1 as source changeset, a deleted one gets -1 as destination, and the
        /// others keep both parent changesets. RepoName is the repository that contains the xlink,
        /// not its target.
        /// </summary>
        static DiffRevisionModel BuildXlinkDifference(
            XlinkDiffTreeInfo xlinkDiffTreeInfo, DiffXlinkChanged diffXlink, ResolvedXlinkInfo xlinkInfo)
        {
            DiffNodeStatus diffType = GetStatus(diffXlink);

            long srcCset = diffType != DiffNodeStatus.Added
                ? xlinkDiffTreeInfo.ParentSrcCset
                : -1;

            long dstCset = diffType != DiffNodeStatus.Deleted
                ? xlinkDiffTreeInfo.ParentDstCset 
                : -1;

            // Xlink.Path drops the parent prefix: /dir1/dir2/dir3 under ParentPath /dir1/dir2
            // becomes /dir3. Top-level xlinks have an empty ParentPath, so they keep their full
            // path.
            return new DiffRevisionModel
            {
                Status = diffType,
                RepoName = xlinkDiffTreeInfo.ParentRepoName,
                Path = diffXlink.Path,
                Xlink = new DiffRevisionModel.XlinkInfo 
                {
                    Path = diffXlink.Path.Substring(xlinkDiffTreeInfo.ParentPath.Length),
                    SrcCset = srcCset,
                    DstCset = dstCset
                }
            };
        }

        /// <summary>
        /// Keeps only xlink differences and types them as DiffXlinkChanged. The result is deferred
        /// and is evaluated afresh each time it is enumerated.
        /// </summary>
        static IEnumerable<DiffXlinkChanged> FilterDiffXlink(IEnumerable<Difference> diffs)
        {
            return diffs
                .Where(diff => diff is DiffXlinkChanged)
                .Cast<DiffXlinkChanged>();
        }

        static DiffXlinkChanged SetDiffXlinkBasePath(
            DiffXlinkChanged target, DiffXlinkChanged parent)
        {
            // target.Path is the relative path inside the xlink, so if we have
            // /repo/dir1/dir2 points to another repo and dir2 contains
            // dir3 we want to have /repo/dir1/dir2/dir3 - this is base + target path
            //
            target.SetPath(parent.Path + target.Path);
            // The same instance is returned after the mutation, which lets the call be used inside
            // a Select.
            return target;
        }

        /// <summary>
        /// Any early exit returns IsSolved false with the id maps left null. Callers check IsSolved
        /// before reading the maps.
        /// </summary>
        static ResolvedXlinkInfo ResolveXlink(
            RepId repId,
            SEID seid,
            DiffXlinkChanged diffXlink,
            IItemHandler itemHandler,
            IRepositoryHandler repositoryHandler,
            IBranchHandler branchHandler)
        {
            ResolvedXlinkInfo result = new ResolvedXlinkInfo();

            // Xlinks that are not relative-server are not followed.
            if (!diffXlink.Xlink.RelativeServer)
            {
                return result;
            }

            RepositoryInfo linkedRepoInfo = AuthenticatedCall.Run(
                seid, () => repositoryHandler.GetRepositoryInfo(diffXlink.Xlink.RepSpec.Name));

            // If repository info is null it means the repository pointed by the xlink
            // is not found, so we cannot navigate through it
            if (linkedRepoInfo == null)
            {
                return result;
            }

            // The new xlink and its base are resolved together, so one map serves both the old and
            // new changeset lookups.
            var changesetIds = XlinkObjectSolver.SolveChangesets(
                seid, linkedRepoInfo.Id, itemHandler,
                new Xlink[] { diffXlink.Xlink, diffXlink.BaseXlink });

            if (changesetIds == null)
            {
                return result;
            }

            result.ChangesetIds = changesetIds;

            // Branch names are solved against both the top-level repository and the linked one.
            result.SolvedBranches = XlinkObjectSolver.SolveBranches(
                seid, repId, linkedRepoInfo.Id, branchHandler,
                new Xlink[] { diffXlink.Xlink, diffXlink.BaseXlink });
 
            result.RepId = linkedRepoInfo.Id;
            // IsSolved is set last, only after the linked repository id, changeset ids and branch
            // names are all filled in.
            result.IsSolved = true;

            return result;
        }

        /// <summary>
        /// Deferred: filtering and model building happen on enumeration. The base path is empty for
        /// top-level files and is the xlink path for files inside an xlink.
        /// </summary>
        static IEnumerable<DiffRevisionModel> BuildDiffRevisions(
            IEnumerable<Difference> diffs, string repName, string basePath)
        {
            return diffs
                .Where(diff => IsRelevantDiff(diff))
                .Select(diff => BuildDiffRevisionModel(diff, repName, basePath));
        }

        /// <summary>
        /// Xlink differences are reported separately by GetXlinkDiffs. Changes that only touch the
        /// item's file-system protection are also dropped.
        /// </summary>
        static bool IsRelevantDiff(Difference diff)
        {
            if (diff is DiffXlinkChanged)
            {
                return false;
            }

            return !diff.OnlyChangedItemFsProtection;
        }

        /// <summary>
        /// Falls back to the GUID's string form when the branch name was not resolved.
        /// </summary>
        static string SolveBranchName(Guid branchGuid, ResolvedXlinkInfo xlinkInfo)
        {
            if (!xlinkInfo.SolvedBranches.TryGetValue(branchGuid, out string result))
            {
                return branchGuid.ToString();
            }
            return result;
        }

        static DiffRevisionModel BuildDiffRevisionModel(Difference diff, string repName, string basePath)
        {
            return new DiffRevisionModel
            {
                ItemId = GetItemId(diff),
                SourceRev = GetSrcRevId(diff),
                DstRev = GetDstRevId(diff),
                Path = basePath + diff.Path,
                SrcPath = GetSrcPath(basePath, diff),
                RepoName = repName,
                Status = GetStatus(diff)
            };
        }

        /// <summary>
        /// Maps the server's status enum onto the model's enum. Any other status throws
        /// NotSupportedException and aborts the whole build.
        /// </summary>
        static DiffNodeStatus GetStatus(Difference diff)
        {
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:   return DiffNodeStatus.Added;
                case Difference.DiffNodeStatus.Deleted: return DiffNodeStatus.Deleted;
                case Difference.DiffNodeStatus.Moved:   return DiffNodeStatus.Moved;
                case Difference.DiffNodeStatus.Changed: return DiffNodeStatus.Changed;
            }
            throw new System.NotSupportedException(
                string.Format("Not suppported change {0}", diff.Status));
        }

        /// <summary>
        /// An ItemId that is not a long, including null, is reported as -1.
        /// </summary>
        static long GetItemId(Difference diff)
        {
            if (diff.ItemId is long itemId)
            {
                return itemId;
            }

            return -1;
        }

        /// <summary>
        /// Source revision rules: added items have none. Deleted items use RevInfo, the only
        /// revision the difference carries. Moves use SrcRevInfo, and all other changes use Base.
        /// </summary>
        static int? GetSrcRevId(Difference diff)
        {
            if (diff.Status == Difference.DiffNodeStatus.Added)
            {
                return null;
            }

            if (diff.Status == Difference.DiffNodeStatus.Deleted)
            {
                return (int)diff.RevInfo.Id;
            }

            return diff is DiffMoved
                ? (int)((DiffMoved)diff).SrcRevInfo.Id
                : (int)diff.Base.Id;
        }

        /// <summary>
        /// Deleted items have no destination revision. Every other status uses RevInfo.
        /// </summary>
        static int? GetDstRevId(Difference diff)
        {
            return diff.Status == Difference.DiffNodeStatus.Deleted
                ? (int?)null
                : (int)diff.RevInfo.Id;
        }

        /// <summary>
        /// Only moves have a source path, prefixed like Path. Everything else gets null.
        /// </summary>
        static string GetSrcPath(string basePath, Difference diff)
        {
            if (!(diff is DiffMoved movedDiff))
            {
                return null;
            }

            return (basePath + movedDiff.SrcPath);
        }

        /// <summary>
        /// The service is looked up by name and cast. A service of another type would make the cast
        /// throw InvalidCastException.
        /// </summary>
        static IItemHandler GetItemHandler()
        {
            return (IItemHandler)ServiceGarage.Get()
                .FindExternalService("ItemHandler");
        }

        static IRepositoryHandler GetRepositoryHandler()
        {
            return (IRepositoryHandler)ServiceGarage.Get()
                .FindExternalService("RepositoryHandler");
        }

        static IBranchHandler GetBranchHandler()
        {
            return (IBranchHandler)ServiceGarage.Get()
                .FindExternalService("BranchHandler");
        }

        /// <summary>
        /// Resolution result of one xlink. The maps are keyed by GUID and are null unless IsSolved
        /// is true.
        /// </summary>
        class ResolvedXlinkInfo
        {
            internal RepId RepId;
            internal Dictionary<Guid, long> ChangesetIds;
            internal Dictionary<Guid, string> SolvedBranches;
            internal bool IsSolved;
        }

        /// <summary>
        /// Context the walk carries for each queued xlink.
        /// </summary>
        class XlinkDiffTreeInfo
        {
            /// <summary>
            /// Empty by default, so top-level xlinks keep their full path in BuildXlinkDifference.
            /// </summary>
            internal string ParentPath = string.Empty;
            internal string ParentRepoName;
            internal long ParentSrcCset;
            internal long ParentDstCset;
        }
    }
}
