/*
 * Writes the inheritance entries of one ACL as rows, all in a single FixedRowFile write.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    public static class AclInheritanceEntryWriter
    {
        /// <summary>
        /// The entries take consecutive ids from startId on.
        /// </summary>
        public static void Write(
            int aclId, int startId, AclInheritanceEntry[] entries, IMemoryMappedStorageFile file)
        {
            List<AclInheritanceEntryRow> rows = new List<AclInheritanceEntryRow>(entries.Length);

            for (int i = 0; i < entries.Length; i++)
            {
                AclInheritanceEntryRow row = new AclInheritanceEntryRow();
                row.EntryId = startId + i;
                row.AclId = aclId;
                // Only the id of the inherited ACL is kept, narrowed to int to fit the row field.
                row.InheritedId = (int)entries[i].AclId;
                rows.Add(row);
            }

            FixedRowFile<AclInheritanceEntryRow>.Write(rows, file);
        }
    }
}
