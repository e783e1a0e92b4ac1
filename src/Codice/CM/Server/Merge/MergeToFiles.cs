/*
 * Resolves a merge's file conflicts and, for shelve sources, promotes shelved file revisions to
 * new ones, then uploads the resulting data. Three lists are filled: solved conflicts, revisions
 * to upload, and their temporary files kept at matching indices. They are filled first from
 * multi-file conflicts, then from single-file conflicts, then from shelved adds and modifications.
 * New ids are assigned and the files uploaded through MergeToResultFiles. Temporary files are
 * deleted on every path, and the solved conflicts are appended to the merge source only on
 * success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Merge.MultiFile;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.Merge
{
    internal static class MergeToFiles
    {
        /// <summary>
        /// Every helper that fills revInfoToUpload and filesToUpload appends to both together,
        /// which keeps the index pairing that the upload step depends on.
        /// </summary>
        internal static bool SolveFileConflictsAndPromoteShelveRevisions(
            MergeSource mergeSource,
            MultiFileMergeTreeResult multiFileResultConflicts,
            MergeTreeResult resultConflicts,
            IItemHandler itemHandler)
        {
            List<IntermediateFileConflict> solvedFileConflicts =
                new List<IntermediateFileConflict>();
            List<RevisionInfo> revInfoToUpload = new List<RevisionInfo>();
            List<string> filesToUpload = new List<string>();

            try
            {
                if (!MergeToMultiFileConflicts.TryToSolveMultiFileConflicts(
                        multiFileResultConflicts, solvedFileConflicts, revInfoToUpload, filesToUpload))
                    return false;

                if (!MergeToFileConflicts.TryToSolveFileConflicts(
                        resultConflicts.FileConflicts, solvedFileConflicts, revInfoToUpload, filesToUpload))
                    return false;

                if (IsShelveSource(mergeSource))
                {
                    PromoteShelveAddedFiles(resultConflicts.AddsToApply,
                        solvedFileConflicts, revInfoToUpload, filesToUpload);
                    PromoteShelveModifiedOnSourceFiles(resultConflicts.FilesModifiedOnSource,
                        solvedFileConflicts, revInfoToUpload, filesToUpload);
                }

                SetNewRevisionIds(mergeSource.repInfo, revInfoToUpload, itemHandler);
                MergeToResultFiles.Upload(mergeSource.repInfo,
                    revInfoToUpload, filesToUpload, itemHandler);
            }
            finally
            {
                // Runs on failure, on early return and on exceptions alike; uploaded data is
                // already in the blob store by then.
                TmpFS.DeleteFiles(filesToUpload);
            }

            // Reached only on success, so failed attempts leave the merge source's previous solved
            // conflicts untouched.
            if (mergeSource.PreviousSolvedConflicts == null)
                mergeSource.PreviousSolvedConflicts = new MergeConflictArray();

            mergeSource.PreviousSolvedConflicts.AddRange(solvedFileConflicts);
            return true;
        }

        /// <summary>
        /// Opens the file with FileShare.ReadWrite. The hash is the base64 of the digest from the
        /// algorithm CryptoServices picks for the server's FIPS setting.
        /// </summary>
        internal static void CalcFileInfo(string filename, out long size, out string hash)
        {
            FileStream file = new System.IO.FileStream(
                filename, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            try
            {
                size = file.Length;
                hash = CalcHashCode(file);
            }
            finally
            {
                file.Close();
            }
        }

        static bool IsShelveSource(MergeSource mergeSource)
        {
            // A changeset id below -1 marks a shelve source; -1 itself does not.
            return mergeSource.srcCsetId < -1;
        }

        static void PromoteShelveAddedFiles(
            DifferenceArray addsToApply,
            List<IntermediateFileConflict> solvedFileConflicts,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload)
        {
            foreach (DiffChanged addToApply in addsToApply)
            {
                if (IsShelveFileRevision(addToApply.RevInfo))
                    PromoteShelveChange(addToApply, solvedFileConflicts,
                        revInfoToUpload, filesToUpload);
            }
        }

        static void PromoteShelveModifiedOnSourceFiles(
            MergeConflictArray filesModifiedOnSource,
            List<IntermediateFileConflict> solvedFileConflicts,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload)
        {
            foreach (FileConflict modifiedOnSource in filesModifiedOnSource)
            {
                if (IsShelveFileRevision(modifiedOnSource.Src.RevInfo))
                    PromoteShelveChange(modifiedOnSource.Src, solvedFileConflicts,
                        revInfoToUpload, filesToUpload);
            }
        }

        /// <summary>
        /// Copies the shelved revision's data into a temporary file and clones its revision info,
        /// with size and hash taken from that copy. It then records a solved conflict that pairs
        /// src with a synthetic Added node built on src.Base, or on the shelved revision when there
        /// is no base. The clone keeps its old Id until SetNewRevisionIds replaces it.
        /// </summary>
        static void PromoteShelveChange(
            DiffChanged src,
            List<IntermediateFileConflict> solvedFileConflicts,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload)
        {
            string filePath = DataFromDB.WriteToTemporaryFile(src.RevInfo.RepId, src.RevInfo.Id);
            filesToUpload.Add(filePath);

            RevisionInfo newRevInfo = RevisionInfoCloner.CloneRevision(src.RevInfo);
            revInfoToUpload.Add(newRevInfo);

            CalcFileInfo(filePath, out newRevInfo.Size, out newRevInfo.Hash);


            DiffChanged newConflictedVersion = new DiffChanged(
                src.Base ?? src.RevInfo,
                -1, src.Path,
                src.ParentItemId,
                Difference.DiffNodeStatus.Added);

            IntermediateFileConflict solvedFileConflict =
                new IntermediateFileConflict(src, newConflictedVersion);
            solvedFileConflict.SetResultRevision(newRevInfo);

            solvedFileConflicts.Add(solvedFileConflict);
        }

        /// <summary>
        /// Only revisions with BranchId -1 count as shelved here; directories are skipped.
        /// </summary>
        static bool IsShelveFileRevision(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return false;

            if (revInfo.BranchId != -1)
                return false;

            return revInfo.Type != EnumRevisionType.enDirectory;
        }

        /// <summary>
        /// Requests exactly one new id per revision and assigns them in list order, e.g. three
        /// revisions receive newRevIds[0], [1] and [2]. An empty list makes no request.
        /// </summary>
        static void SetNewRevisionIds(
            RepositoryInfo repInfo,
            List<RevisionInfo> revInfoToUpload,
            IItemHandler itemHandler)
        {
            if (revInfoToUpload.Count == 0)
                return;

            IList newRevIds = itemHandler.GetNewRepositoryIds(repInfo.Id, revInfoToUpload.Count);

            for (int i = 0; i < revInfoToUpload.Count; i++)
                revInfoToUpload[i].Id = (long)newRevIds[i];
        }

        static string CalcHashCode(System.IO.FileStream file)
        {
            Byte[] hash = CryptoServices.GetHashAlgorithm(
                ServerConf.Get().IsFIPSCompliant()).ComputeHash(file);

            return Convert.ToBase64String(hash);
        }
    }
}
