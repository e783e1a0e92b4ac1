/*
 * Tries to resolve text file merge conflicts automatically, writing each merged result to a
 * temporary file. TryToSolveFileConflicts goes through the conflicts. For each one,
 * SolveFileConflict unrolls its Composed chain and runs one three-way merge per step.
 * ContributorFiles caches the base, source, destination and intermediate result files by revision
 * id, so a later step can read what an earlier step produced. Each solved conflict becomes an
 * IntermediateFileConflict whose result revision takes its size and hash from the merged file.
 * Only results that differ from the destination are queued, with their files, for upload.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Merge;
using Codice.CM.SemanticMerge;
using static Codice.CM.SemanticMerge.TextComparer;
using Codice.CM.Server.Merge.MultiFile;
using Codice.LogWrapper;
using Codice.Tree;
using Codice.Utils;
using FileConflict = Codice.CM.Common.Merge.FileConflict;

namespace Codice.CM.Server.Merge
{
    public static class MergeToFileConflicts
    {
        /// <summary>
        /// Returns false at the first conflict that is not a text or symlink file, or that cannot
        /// be merged. Entries added for earlier conflicts stay in the three output lists. The two
        /// upload lists are filled in step, so index i of one always matches index i of the other.
        /// </summary>
        internal static bool TryToSolveFileConflicts(
            MergeConflictArray fileConflicts,
            List<IntermediateFileConflict> solvedFileConflicts,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload)
        {
            // A single RevisionContent serves every conflict; it writes stored revision data into
            // temporary files on demand.
            var revContent = new RevisionContent();

            foreach (FileConflict fileConflict in fileConflicts)
            {
                if (!IsTextFileConflict(fileConflict))
                    return false;

                // The merge writes into this fresh temporary file. It is deleted here on failure,
                // deleted below when unchanged, and otherwise handed over through filesToUpload.
                string resultFile = TempPath.GetTempFilePath();
                if (!SolveFileConflict(fileConflict, resultFile, revContent))
                {
                    TmpFS.DeleteFile(resultFile);
                    return false;
                }

                IntermediateFileConflict solvedConflict = BuildIntermediateFileConflict(
                    fileConflict, resultFile);

                solvedFileConflicts.Add(solvedConflict);

                // If the merged content hashes the same as the destination revision, there is
                // nothing new to store. The solved conflict is still recorded, but no revision or
                // file is queued.
                if (solvedConflict.ResultRevision.Hash == fileConflict.Dst.RevInfo.Hash)
                {
                    TmpFS.DeleteFile(resultFile);
                    continue;
                }

                revInfoToUpload.Add(solvedConflict.ResultRevision);
                filesToUpload.Add(resultFile);
            }

            return true;
        }

        /// <summary>
        /// Clones the destination revision and clears its comment, ACL, owner and GUID. Size and
        /// hash are then taken from the merged file. The cloned Id is left as it is here.
        /// </summary>
        internal static IntermediateFileConflict BuildIntermediateFileConflict(
            FileConflict fileConflict,
            string resultFile)
        {
            RevisionInfo newRevInfo = RevisionInfoCloner.CloneRevision(fileConflict.Dst.RevInfo);
            newRevInfo.Comment = string.Empty;
            newRevInfo.FIdAcl = -1;
            newRevInfo.FIdOwner = 0;
            newRevInfo.GUID = Guid.Empty;
            MergeToFiles.CalcFileInfo(resultFile, out newRevInfo.Size, out newRevInfo.Hash);

            var result = new IntermediateFileConflict(fileConflict);
            result.SetResultRevision(newRevInfo);
            return result;
        }

        /// <summary>
        /// GetFileMerges pushes the conflict and then each Composed conflict, so popping yields the
        /// innermost conflict first. An intermediate step writes a partial file registered under
        /// its result revision id, so a later step that names that revision as base, source or
        /// destination can read it. The first non-intermediate step writes straight into resultFile
        /// and returns. Example: for A with Composed B (intermediate, result R), B merges into R's
        /// partial file, then A merges into resultFile. A missing contributor or a failed merge
        /// gives false.
        /// </summary>
        public static bool SolveFileConflict(
            FileConflict fileConflict, string resultFile, IRevisionContent revContent)
        {
            // The destination item id and path are used only in the log messages of
            // ContributorFiles.
            ContributorFiles contributorFiles = new ContributorFiles(
                fileConflict.GetRepId(), fileConflict.Dst.RevInfo.ItemId,
                fileConflict.Dst.Path, revContent);
            try
            {
                // The source path's extension picks the merge language for every step of the
                // chain.
                string extension = Path.GetExtension(fileConflict.SrcDiff.Path);

                Stack<FileConflict> fileMerges = GetFileMerges(fileConflict);

                while (fileMerges.Count > 0)
                {
                    FileConflict fileMerge = fileMerges.Pop();

                    string baseFile;
                    if (!contributorFiles.TryGetContributor(fileMerge.Base.Id, out baseFile))
                        return false;

                    string srcFile;
                    if (!contributorFiles.TryGetContributor(fileMerge.Src.RevInfo.Id, out srcFile))
                        return false;

                    string dstFile;
                    if (!contributorFiles.TryGetContributor(fileMerge.Dst.RevInfo.Id, out dstFile))
                        return false;

                    RevisionInfo resultRevision = GetResultRevision(fileMerge);
                    if (resultRevision == null)
                        return MergeFiles(baseFile, srcFile, dstFile, resultFile, extension);

                    string partialResultFile = TempPath.GetTempFilePath();
                    // The partial file is registered before merging so that the finally block
                    // deletes it even if this merge fails.
                    contributorFiles.AddContributor(resultRevision.Id, partialResultFile);

                    if (!MergeFiles(baseFile, srcFile, dstFile, partialResultFile, extension))
                        return false;
                }

                // Reached only when every conflict in the chain was intermediate, so no step wrote
                // resultFile.
                return false;
            }
            finally
            {
                // Deletes every cached contributor copy and partial result; resultFile is never
                // cached, so it survives.
                contributorFiles.Delete();
            }
        }

        /// <summary>
        /// Returns null for plain conflicts, which ends the chain in SolveFileConflict. An
        /// intermediate conflict must carry a result revision, and this is asserted.
        /// </summary>
        static RevisionInfo GetResultRevision(FileConflict conflict)
        {
            if (!(conflict is IntermediateFileConflict))
                return null;

            IntermediateFileConflict intermediateConflict = (IntermediateFileConflict)conflict;
            CmAssert.AssertIsNotNull(intermediateConflict.ResultRevision);
            return intermediateConflict.ResultRevision;
        }

        /// <summary>
        /// The outer conflict ends up at the bottom of the stack and the deepest Composed one on
        /// top.
        /// </summary>
        static Stack<FileConflict> GetFileMerges(
            FileConflict fileConflict)
        {
            Stack<FileConflict> results = new Stack<FileConflict>();
            while (fileConflict != null)
            {
                results.Push(fileConflict);
                fileConflict = fileConflict.Composed;
            }
            return results;
        }

        public interface IRevisionContent
        {
            string WriteToTemporaryFile(RepId repId, long revId);
        }

        /// <summary>
        /// An unknown extension goes straight to a text three-way merge that ignores end-of-line
        /// differences. A known language tries the semantic merge first, and any exception from it
        /// falls back to that same text merge on the same files.
        /// </summary>
        static bool MergeFiles(
            string baseFile,
            string srcFile,
            string dstFile,
            string resultFile,
            string extension)
        {
            Language language = LanguageGetter.GetLanguage(extension);

            if (language == Language.Unknown)
            {
                return Automatic3WayMerge.Merge(baseFile, srcFile, dstFile, resultFile,
                    ComparisonMethodTypes.IgnoreEol);
            }

            try
            {
                return AutomaticSemanticMerge.Merge(
                    baseFile, srcFile, dstFile, resultFile, language,
                    ComparisonMethodTypes.IgnoreEol, new Settings(4, true));
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Semantic merge failed. Fallback to text merge. Exception message: {0} ", e.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
                return Automatic3WayMerge.Merge(baseFile, srcFile, dstFile, resultFile,
                    ComparisonMethodTypes.IgnoreEol);
            }
        }

        /// <summary>
        /// Returns true if fileConflict is of kind regular file conflict, that is if
        /// fileConflict.Src.RevInfo.Type is enTextFile or enSymLink.
        ///
        /// A delete conflict cannot be solved by merge.
        /// </summary>
        static bool IsTextFileConflict(FileConflict fileConflict)
        {
            if (fileConflict.Src.RevInfo == null)
                return false;

            return fileConflict.Src.RevInfo.Type == EnumRevisionType.enTextFile ||
                  fileConflict.Src.RevInfo.Type == EnumRevisionType.enSymLink;
        }

        static readonly ILog mLog = LogManager.GetLogger("MergeToFiles");

        /// <summary>
        /// Maps revision ids to temporary files and owns every file it holds; Delete removes them
        /// all.
        /// </summary>
        class ContributorFiles
        {
            private readonly RepId mRepId;
            private readonly long mItemId;
            private readonly string mItemPath;
            private readonly IRevisionContent mRevContent;

            private Dictionary<long, string> mFilesByRevId = new Dictionary<long, string>();

            internal ContributorFiles(
                RepId repId, long itemId, string itemPath, IRevisionContent revContent)
            {
                mRepId = repId;
                mItemId = itemId;
                mItemPath = itemPath;
                mRevContent = revContent;
            }

            internal bool TryGetContributor(long revId, out string filePath)
            {
                if (mFilesByRevId.TryGetValue(revId, out filePath))
                    return true;

                if (revId < 0)
                {
                    // A virtual revision will be saved by the upper layers.
                    // Here we don't have the info to write it to file.
                    mLog.ErrorFormat(
                        "The virtual contributor for '{0}' (itemId:{1}) at repository {2} is not available.",
                        mItemPath, mItemId, mRepId);
                    return false;
                }

                // A cache miss writes the revision data out once and caches the path, so a
                // revision used by several steps is read only once.
                filePath = mRevContent.WriteToTemporaryFile(mRepId, revId);

                // A null path means the data was not found; nothing is cached and the caller's
                // merge fails.
                if (filePath == null)
                {
                    mLog.DebugFormat("The revision data for revisionId {0} for'{1}' (itemId:{2})" +
                        "at repository {3} cannot be found",
                        revId, mItemPath, mItemId, mRepId);
                    return false;
                }

                mFilesByRevId[revId] = filePath;
                return true;
            }

            internal void AddContributor(long revId, string filePath)
            {
                // Takes ownership of filePath, so Delete will remove it.
                mFilesByRevId[revId] = filePath;
            }

            internal void Delete()
            {
                foreach (string filePath in mFilesByRevId.Values)
                    TmpFS.DeleteFile(filePath);
            }
        }

        /// <summary>
        /// Reads revision contents from the database through DataFromDB.
        /// </summary>
        class RevisionContent : IRevisionContent
        {
            public string WriteToTemporaryFile(RepId repId, long revId)
            {
                return DataFromDB.WriteToTemporaryFile(repId, revId);
            }
        }
    }
}
