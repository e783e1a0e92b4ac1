/*
 * Appends, replaces and removes secured-path rows in a locked storage file. Because rows have
 * variable length, Update, Delete and DeleteBranchReferences go through LockedRowFile.Rewrite.
 * Rewrite reads each row with SecuredPathReader.Read and writes back what the edit function
 * returns. Write encodes the fields in the same order the reader decodes them.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    public static class SecuredPathWriter
    {
        public static void Write(ref SecuredPathRow row, LockedStorageFile file)
        {
            LockedRowFile<SecuredPathRow>.Write(ref row, file, Write);
        }

        /// <summary>
        /// Rewrites the file with the stored row of the same id replaced.
        /// </summary>
        public static void Update(ref SecuredPathRow row, LockedStorageFile file)
        {
            // The row is copied to a local because a ref parameter cannot be captured by a lambda.
            SecuredPathRow updated = row;
            LockedRowFile<SecuredPathRow>.Rewrite(file, SecuredPathReader.Read, Write,
                (current) => current.Id == updated.Id ? updated : current);
        }

        public static void Delete(int id, LockedStorageFile file)
        {
            LockedRowFile<SecuredPathRow>.Rewrite(file, SecuredPathReader.Read, Write,
                (current) => current.Id == id ? (SecuredPathRow?)null : current);
        }

        /// <summary>
        /// A deleted branch is taken out of the branches every secured path applies to.
        /// </summary>
        public static void DeleteBranchReferences(int brId, LockedStorageFile file)
        {
            LockedRowFile<SecuredPathRow>.Rewrite(file, SecuredPathReader.Read, Write,
                (current) =>
                {
                    // Rows that do not name the branch are returned unchanged. RemoveAll drops
                    // every occurrence, so a branch listed twice is fully removed.
                    if (Array.IndexOf(current.AffectedBranches, brId) == -1)
                        return current;

                    List<int> branches = new List<int>(current.AffectedBranches);
                    branches.RemoveAll((id) => id == brId);
                    current.AffectedBranches = branches.ToArray();
                    return current;
                });
        }

        static void Write(ref SecuredPathRow row, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(row.Id);
            writer.WriteInt32(row.OwnerId);
            writer.WriteInt32(row.AclId);
            writer.WriteInt64(row.Timestamp);
            writer.WriteString(row.Path);
            writer.WriteString(row.Tag);

            // A null branch array is written as a count of 0, so it reads back as an empty array.
            int[] branches = row.AffectedBranches ?? new int[0];
            writer.WriteInt32(branches.Length);
            foreach (int brId in branches)
                writer.WriteInt32(brId);
        }
    }
}
