/*
 * Turns the entries of one ACL into ACL entry rows and appends them to the entries file in a
 * single write.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    public static class AclEntryWriter
    {
        /// <summary>
        /// The entries take consecutive ids from startId on; seidIds holds the seid of each one.
        /// </summary>
        public static void Write(
            int aclId, int startId, AclEntry[] entries, int[] seidIds, IMemoryMappedStorageFile file)
        {
            List<AclEntryRow> rows = new List<AclEntryRow>(entries.Length);

            for (int i = 0; i < entries.Length; i++)
            {
                AclEntryRow row = new AclEntryRow();
                row.Id = startId + i;
                row.AclId = aclId;
                // seidIds is indexed like entries, so it needs at least as many elements; a
                // shorter array throws IndexOutOfRangeException.
                row.SeidId = seidIds[i];
                // Each permission mask is cast to int to fit its 4-byte row field.
                row.Granted = (int)entries[i].Perm.Granted;
                row.Denied = (int)entries[i].Perm.Denied;
                row.OverrideGranted = (int)entries[i].Perm.OverrideGranted;
                row.OverrideDenied = (int)entries[i].Perm.OverrideDenied;
                rows.Add(row);
            }

            FixedRowFile<AclEntryRow>.Write(rows, file);
        }
    }
}
