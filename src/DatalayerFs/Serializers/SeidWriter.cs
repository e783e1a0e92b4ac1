/*
 * Writes SEID rows to a locked storage file, flips the active flag of one row in place, and
 * changes SEID data by rewriting every row through an edit function. In-place editing works
 * because each row begins with the fixed-length id and flags, followed by the variable-length data
 * string.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    public static class SeidWriter
    {
        public static void Write(SeidRow row, LockedStorageFile file)
        {
            LockedRowFile<SeidRow>.Write(ref row, file, Write);
        }

        /// <summary>
        /// Writes the active flag in place, in the row at the offset.
        /// </summary>
        internal static void UpdateActivationStatus(bool bIsActive, long offset, LockedStorageFile file)
        {
            // The offset must be the start of a row, where the flag byte follows the 4-byte id.
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForEditFixedLengthFields();
            try
            {
                writer.Seek(offset + IS_ACTIVE_FIELD_OFFSET, System.IO.SeekOrigin.Begin);
                writer.WriteBool(bIsActive);
            }
            finally
            {
                file.ReleaseBinaryWriterForEditFixedLengthFields(writer);
            }
        }

        internal static void UpdateData(SEID oldSeid, string newData, LockedStorageFile file)
        {
            Rewrite(file, (row) =>
            {
                // Matches on both the data and the group flag, so a user and a group with the same
                // data are told apart.
                if (row.Data == oldSeid.Data && row.IsGroup == oldSeid.IsGroup)
                    row.Data = newData;
                return row;
            });
        }

        internal static void UpdateSingleDataForTesting(string oldData, string newData, LockedStorageFile file)
        {
            Rewrite(file, (row) =>
            {
                if (row.Data == oldData)
                    row.Data = newData;
                return row;
            });
        }

        internal static void UpdateAllSeidsForTesting(string newData, LockedStorageFile file)
        {
            Rewrite(file, (row) =>
            {
                row.Data = newData;
                return row;
            });
        }

        static void Rewrite(LockedStorageFile file, System.Func<SeidRow, SeidRow?> edit)
        {
            LockedRowFile<SeidRow>.Rewrite(file, SeidReader.ReadRow, Write, edit);
        }

        static void Write(ref SeidRow row, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(row.Id);
            // IsActive is written before IsGroup, matching SeidReader.ReadRow and an
            // IS_ACTIVE_FIELD_OFFSET of 4.
            writer.WriteBool(row.IsActive);
            writer.WriteBool(row.IsGroup);
            writer.WriteString(row.Data);
        }

        const int IS_ACTIVE_FIELD_OFFSET = sizeof(int);
    }
}
