/*
 * Reads secured-path rows from a locked storage file. LockedRowFile does the iteration and
 * filtering, while Read decodes one variable-length row from the binary reader.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    public static class SecuredPathReader
    {
        public static List<SecuredPathRow> ReadAll(LockedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<SecuredPathRow> Read(IFindCondition<SecuredPathRow> condition, LockedStorageFile file)
        {
            // Read is passed as the row decoder; the overload taking a ref row and a reader is the
            // one that matches.
            return LockedRowFile<SecuredPathRow>.Read(condition, file, Read);
        }

        public static SecuredPathRow ReadFirst(IFindCondition<SecuredPathRow> condition, LockedStorageFile file)
        {
            return LockedRowFile<SecuredPathRow>.ReadFirst(condition, file, Read, SecuredPathRow.Empty);
        }

        /// <summary>
        /// Reads one row: id, owner, ACL, timestamp, path, tag and the affected branch ids.
        /// </summary>
        internal static void Read(ref SecuredPathRow row, PlasticBinaryReader reader)
        {
            row.Id = reader.ReadInt32();
            row.OwnerId = reader.ReadInt32();
            row.AclId = reader.ReadInt32();
            row.Timestamp = reader.ReadInt64();
            row.Path = reader.ReadString();
            row.Tag = reader.ReadString();

            // The branch list is stored as a count followed by that many ints, in the order
            // SecuredPathWriter writes them. A count of 0 gives an empty array, not null.
            int count = reader.ReadInt32();
            row.AffectedBranches = new int[count];
            for (int i = 0; i < count; i++)
                row.AffectedBranches[i] = reader.ReadInt32();
        }
    }
}
