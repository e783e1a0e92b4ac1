/*
 * Declares branch operations on a repository: create a branch, optionally with a UTC tick time,
 * check existence, delete, rename, look up by Guid, id, id list or name, list all branches, read
 * merge history, find the main branch, move the head to a changeset and test for emptiness.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IBranchHandler
    {
        BranchInfo CreateBranch(
            BranchInfo info);

        BranchInfo CreateBranch(
            BranchInfo info,
            ulong utcTimeTicks);

        bool CheckBranchExists(
            BranchInfo info);

        void DeleteBranch(
            RepId repId,
            long branchId);

        void RenameBranch(
            RepId repId,
            long branchId,
            string newName);

        /// <summary>
        /// The two GetBranchInfo overloads differ only by key: a Guid or a long branch id.
        /// </summary>
        BranchInfo GetBranchInfo(
            RepId repId,
            Guid brGuid);

        BranchInfo GetBranchInfo(
            RepId repId,
            long branchId);

        List<BranchInfo> GetBranchInfos(
            RepId repId,
            List<long> branchIds);

        BranchInfo GetBranchInfoByName(
            RepId repId,
            string brName);

        BranchInfo[] GetBranchList(
            RepId repId);

        MergeLink[] GetBranchHistory(
            RepId repId,
            long branchId);

        BranchInfo GetMainBranch(
            RepId repId);

        void UpdateBranchHead(
            RepId repId,
            long branchId,
            long changesetId);

        bool IsBranchEmpty(
            RepId repId,
            long branchId);
    }
}
