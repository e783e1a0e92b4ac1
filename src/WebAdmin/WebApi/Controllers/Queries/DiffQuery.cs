/*
 * Implements IDiffQuery for branches, labels, changesets, changeset pairs, revision pairs and
 * xlink pairs. Object-level queries look up objects through ObjectFinder and pick a source and
 * destination changeset. They hand these to DiffBuilder.BuildDiff and resolve owner names with
 * SeidNameResolver. File-level queries get two temporary files and pass them to Diff.Get, deleting
 * the files afterwards. Changeset queries without an explicit source use the destination's parent,
 * and return null when the parent is -1.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class DiffQuery : IDiffQuery
    {
        /// <summary>
        /// Diffs the branch's parent changeset against the branch's head changeset. Source is left
        /// unset, and the timestamp comes from the head changeset.
        /// </summary>
        DiffModel IDiffQuery.DiffBranch(
            string repoName,
            RepId repId,
            string branchName,
            SEID seid)
        {
            BranchInfo branchInfo = ObjectFinder.FindBranch(repId, branchName, seid);

            ChangesetInfo branchCset = ObjectFinder.FindChangeset(
                repId, branchInfo.Changeset, seid);

            ChangesetInfo parentBranchCset = ObjectFinder.FindBranchParentChangeset(
                repId, branchInfo.Id, seid);

            return new DiffModel
            {
                Author = mSeidNameResolver.ResolveSeidName(branchInfo.Owner),
                Comment = branchInfo.Comment,
                Destination = branchInfo.Name,
                Repository = repoName,
                ObjectType = DiffObject.Branch,
                Timestamp = branchCset.UtcTimeStamp,
                Diffs = DiffBuilder.BuildDiff(
                    repId, repoName, parentBranchCset.ChangesetId, branchInfo.Changeset, seid)
            };
        }

        /// <summary>
        /// Diffs the labelled changeset against its parent. Source holds the parent id as text, and
        /// the timestamp is the label's own.
        /// </summary>
        DiffModel IDiffQuery.DiffLabel(
            string repoName,
            RepId repId,
            string labelName,
            SEID seid)
        {
            MarkerInfo labelInfo = ObjectFinder.FindLabel(repId, labelName, seid);

            ChangesetInfo changeset = ObjectFinder.FindChangeset(
                repId, labelInfo.Changeset, seid);

            return new DiffModel
            {
                Author = mSeidNameResolver.ResolveSeidName(labelInfo.Owner),
                Comment = labelInfo.Comment,
                Destination = labelName,
                Source = changeset.ParentId.ToString(),
                Repository = repoName,
                ObjectType = DiffObject.Label,
                Timestamp = labelInfo.UtcTimeStamp,
                Diffs = DiffBuilder.BuildDiff(
                    repId, repoName, changeset.ParentId, labelInfo.Changeset, seid)
            };
        }

        /// <summary>
        /// Passes a null source, so DiffChangesets compares the changeset with its parent.
        /// </summary>
        DiffModel IDiffQuery.DiffChangeset(
            string repoName,
            RepId repId,
            Guid csetGuid,
            SEID seid)
        {
            ChangesetInfo changeset = ObjectFinder.FindChangeset(repId, csetGuid, seid);

            return DiffChangesets(repoName, repId, null, changeset, seid);
        }

        /// <summary>
        /// Same as the GUID overload, but the changeset is found by number.
        /// </summary>
        DiffModel IDiffQuery.DiffChangeset(
            string repoName,
            RepId repId,
            int csetId,
            SEID seid)
        {
            ChangesetInfo changeset = ObjectFinder.FindChangeset(repId, csetId, seid);

            return DiffChangesets(repoName, repId, null, changeset, seid);
        }

        /// <summary>
        /// Only the destination changeset is looked up. The source number goes to the diff as
        /// given.
        /// </summary>
        DiffModel IDiffQuery.DiffChangesets(
            string repoName,
            RepId repId,
            int srcCsetId,
            int dstCsetId,
            SEID seid)
        {
            ChangesetInfo changeset = ObjectFinder.FindChangeset(repId, dstCsetId, seid);

            return DiffChangesets(repoName, repId, srcCsetId, changeset, seid);
        }

        /// <summary>
        /// Returns null when the source revision, the destination revision or the destination
        /// changeset is missing. Lookups stop at the first miss.
        /// </summary>
        RevisionDiffModel IDiffQuery.DiffRevisions(
            RepId repId,
            int srcRevId,
            int dstRevId,
            bool isSemantic, SEID seid)
        {
            Codice.CM.Common.RevisionInfo srcRevInfo = ObjectFinder.FindRevision(repId, srcRevId, seid);

            if (srcRevInfo == null)
            {
                return null;
            }

            Codice.CM.Common.RevisionInfo dstRevInfo = ObjectFinder.FindRevision(repId, dstRevId, seid);

            if (dstRevInfo == null)
            {
                return null;
            }

            ChangesetInfo changeset = ObjectFinder.FindChangeset(
                repId, dstRevInfo.Changeset, seid);

            if (changeset == null)
            {
                return null;
            }

            // The branch of the destination changeset labels both sides of the result.
            BranchInfo branch = ObjectFinder.FindBranch(
                repId, changeset.BranchId, seid);

            // Both owners are resolved in one call and read back by SEID below.
            var seidNameResult = mSeidNameResolver.ResolveSeidNames(
                new[] { srcRevInfo.Owner, dstRevInfo.Owner });

            // The path is taken from the destination item in the destination changeset's tree. Its
            // extension is passed to the content fetch, and Diff.Get picks the semantic language
            // from the right file's extension.
            string path = ObjectFinder.FindItemPathInCsetTree(
                repId, dstRevInfo.ItemId, changeset, seid);

            string extension = Path.GetExtension(path);

            // The source file is fetched first. If it is missing, the destination is never
            // fetched.
            TextDiffModel diffModel = DiffTextFiles(
                () => RevisionsQuery.GetRevisionContentFile(repId, srcRevId, extension, seid),
                () => RevisionsQuery.GetRevisionContentFile(repId, dstRevId, extension, seid),
                isSemantic);

            return new RevisionDiffModel
            {
                SrcRev = new Models.RevisionInfo
                {
                    Branch = branch.BranchName,
                    Changeset = (int)srcRevInfo.Changeset,
                    Owner = seidNameResult[srcRevInfo.Owner]
                },
                DstRev = new Models.RevisionInfo
                {
                    Branch = branch.BranchName,
                    Changeset = (int)dstRevInfo.Changeset,
                    Owner = seidNameResult[dstRevInfo.Owner]
                },
                DiffInfo = diffModel,
                Path = path,
                Comment = changeset.Comment
            };
        }

        /// <summary>
        /// The xlink data files are always compared as plain text. Only changeset numbers and the
        /// path are filled in; branch and owner are left empty.
        /// </summary>
        RevisionDiffModel IDiffQuery.DiffXlinks(
            RepId repId, int srcCsetId, int dstCsetId, string path, SEID seid)
        {
            return new RevisionDiffModel
            {
                SrcRev = new Models.RevisionInfo
                {
                    Changeset = srcCsetId
                },
                DstRev = new Models.RevisionInfo
                {
                    Changeset = dstCsetId
                },
                Path = path,
                DiffInfo = DiffTextFiles(
                    () => XlinkQuery.GetDataFile(repId, srcCsetId, path, seid),
                    () => XlinkQuery.GetDataFile(repId, dstCsetId, path, seid),
                    false)
            };
        }

        /// <summary>
        /// With no source given, the destination's parent is used. When that parent is -1, null is
        /// returned instead of a model.
        /// </summary>
        DiffModel DiffChangesets(
            string repoName,
            RepId repId,
            long? srcCsetId,
            ChangesetInfo dstChangeset,
            SEID seid)
        {
            if (srcCsetId == null)
            {
                if (dstChangeset.ParentId == -1)
                {
                    return null;
                }

                srcCsetId = dstChangeset.ParentId;
            }

            return new DiffModel
            {
                Author = mSeidNameResolver.ResolveSeidName(dstChangeset.Owner),
                Comment = dstChangeset.Comment,
                Destination = dstChangeset.ChangesetId.ToString(),
                Source = srcCsetId.Value.ToString(),
                Repository = repoName,
                ObjectType = DiffObject.Changeset,
                Timestamp = dstChangeset.UtcTimeStamp,
                Diffs = DiffBuilder.BuildDiff(
                    repId, repoName, srcCsetId.Value, dstChangeset.ChangesetId, seid)
            };
        }

        /// <summary>
        /// A missing file name on either side gives the empty model from Diff. Once both names
        /// exist, the finally block deletes both files even when Diff.Get throws.
        /// </summary>
        TextDiffModel DiffTextFiles(
            Func<string> getSourceFile,
            Func<string> getDestinationFile,
            bool isSemantic)
        {
            string sourceFileName = getSourceFile.Invoke();

            if (string.IsNullOrEmpty(sourceFileName))
            {
                return Diff.GetEmptyTextDiffModel();
            }

            string destinationFileName = getDestinationFile.Invoke();

            if (string.IsNullOrEmpty(destinationFileName))
            {
                return Diff.GetEmptyTextDiffModel();
            }

            try
            {
                return Diff.Get(sourceFileName, destinationFileName, isSemantic);
            }
            finally
            {
                File.Delete(sourceFileName);
                File.Delete(destinationFileName);
            }
        }

        /// <summary>
        /// One resolver per DiffQuery instance, shared by all of its queries.
        /// </summary>
        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
