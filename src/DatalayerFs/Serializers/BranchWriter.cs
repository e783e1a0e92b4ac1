/*
 * Stores branches as fixed-size rows, with their names in a separate names file and each row
 * holding the offset of its name. Write appends the names first because the rows need the offsets
 * that come back. WriteBranchNames and WriteBranches can also be called apart, as long as the
 * offset list keeps the branch order. The single-branch update methods find the row by branch id
 * and rewrite one field in place. DeleteBranch hands the found offset to ObjectRemover.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace DatalayerFs.Serializers
{
    public static class BranchWriter
    {
        /// <summary>
        /// Writes the names first and then the branches that point to them.
        /// </summary>
        public static void Write(
            List<BranchInfo> branches,
            IMemoryMappedStorageFile branchesFile,
            LockedStorageFile namesFile)
        {
            WriteBranches(branches, WriteBranchNames(branches, namesFile), branchesFile);
        }

        /// <summary>
        /// Returns the name offsets in the order of the branches.
        /// </summary>
        public static List<long> WriteBranchNames(List<BranchInfo> branches, LockedStorageFile namesFile)
        {
            List<string> names = new List<string>(branches.Count);
            foreach (BranchInfo branch in branches)
                names.Add(branch.Name);

            // NameWriter returns one offset per name in list order, and WriteBranches pairs these
            // with the branches by index.
            return Names.NameWriter.Write(names, namesFile);
        }

        public static unsafe void WriteBranches(
            List<BranchInfo> branches, List<long> nameOffsets, IMemoryMappedStorageFile branchesFile)
        {
            List<BranchRow> rows = new List<BranchRow>(branches.Count);

            for (int i = 0; i < branches.Count; i++)
            {
                BranchInfo branch = branches[i];

                BranchRow row = new BranchRow();
                // Ids, owner and ACL are narrowed to int to fit the 4-byte record fields.
                row.Id = (int)branch.Id;
                ByteArrayCopier.Copy(branch.GUID.ToByteArray(), row.Guid);
                row.OwnerId = (int)branch.FIdOwner;
                row.AclId = (int)branch.FIdAcl;
                // Only the ticks are stored, so the Kind of the DateTime is not kept in the row.
                row.Timestamp = branch.UtcTimeStamp.Ticks;
                // nameOffsets needs an entry for every branch, in the same order; a shorter list
                // throws ArgumentOutOfRangeException.
                row.NameOffset = nameOffsets[i];
                row.ParentId = (int)branch.ParentBranch;
                row.ChangesetId = (int)branch.Changeset;

                rows.Add(row);
            }

            FixedRowFile<BranchRow>.Write(rows, branchesFile);
        }

        /// <summary>
        /// The new name is appended to the names file and only the offset in the row changes.
        /// </summary>
        internal static void UpdateBranchName(
            int brId, string newName, IMemoryMappedStorageFile branchesFile, LockedStorageFile namesFile)
        {
            // FindBranchOffset gives -1 when no row has this id.
            long offset = BranchReader.FindBranchOffset(
                new FindConditions.FindByBranchId(brId), branchesFile);

            // An unknown id is logged and ignored, before anything is written to the names file.
            if (offset == -1)
            {
                mLog.WarnFormat("UpdateBranchName: branch {0} not found.", brId);
                return;
            }

            long nameOffset = Names.NameWriter.Write(newName, namesFile);

            FixedRowFile<BranchRow>.UpdateField(
                offset, BranchRow.NameFieldOffset, nameOffset, branchesFile);
        }

        /// <summary>
        /// Returns false when the branch does not exist.
        /// </summary>
        internal static bool UpdateBranchHead(int brId, int csetId, IMemoryMappedStorageFile branchesFile)
        {
            long offset = BranchReader.FindBranchOffset(
                new FindConditions.FindByBranchId(brId), branchesFile);

            if (offset == -1)
                return false;

            FixedRowFile<BranchRow>.UpdateField(
                offset, BranchRow.ChangesetFieldOffset, csetId, branchesFile);
            return true;
        }

        internal static void UpdateBranchHeads(
            IFindCondition<BranchRow> condition, int csetId, IMemoryMappedStorageFile branchesFile)
        {
            // The condition picks the rows to update, rather than a lookup by a single branch id.
            FixedRowFile<BranchRow>.UpdateField(
                condition, BranchRow.ChangesetFieldOffset, csetId, branchesFile);
        }

        internal static void DeleteBranch(int brId, IMemoryMappedStorageFile branchesFile)
        {
            long offset = BranchReader.FindBranchOffset(
                new FindConditions.FindByBranchId(brId), branchesFile);

            ObjectRemover.Delete(offset, branchesFile);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
