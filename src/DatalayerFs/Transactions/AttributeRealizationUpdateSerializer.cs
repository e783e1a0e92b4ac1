/*
 * Appends fixed-size attribute realization update records to a file and reads them all back in
 * write order. Each record is an int id followed by two longs, a value offset and a UTC tick
 * count. Serialize opens the file in append mode on every call, so records from repeated calls
 * build up in one file. Deserialize steps through the whole file one record length at a time.
 */
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Transactions
{
    internal static class AttributeRealizationUpdateSerializer
    {
        internal class UpdateOperation
        {
            internal int Id;
            internal long ValueOffset;
            internal long UtcTimeTicks;
        }

        internal static void Serialize(
            int objId, long valueOffset, long utcTimeTicks,
            string path)
        {
            // FileMode.Append creates the file if it is missing and positions writes at its end,
            // so earlier records are kept.
            FileStream fileStream = new FileStream(
                path, FileMode.Append, FileAccess.Write);

            PlasticBinaryWriter writer = new PlasticBinaryWriter(fileStream);
            try
            {
                // NOTE: make sure the entry is UPDATE_OPERATION_LENGTH bytes
                // in order to support an appending mode

                writer.WriteInt32(objId);
                writer.WriteInt64(valueOffset);
                writer.WriteInt64(utcTimeTicks);
            }
            finally
            {
                // CloseFile is in finally so it runs even when one of the writes throws.
                writer.CloseFile();
            }
        }

        internal static List<UpdateOperation> Deserialize(string path)
        {
            FileStream fileStream = new FileStream(path,
                FileMode.Open, FileAccess.Read);

            PlasticBinaryReader reader = new PlasticBinaryReader(fileStream);
            try
            {
                List<UpdateOperation> result = new List<UpdateOperation>();

                // The length is taken once before reading, and the loop counts bytes up to it.
                long eof = fileStream.Length;

                // NOTE: make sure the loop reads UPDATE_OPERATION_LENGTH bytes
                // in each iteration in order to support read in appending mode

                for (int i = 0; i < eof; i += UPDATE_OPERATION_LENGTH)
                {
                    // Each pass reads 4 + 8 + 8 = 20 bytes, matching UPDATE_OPERATION_LENGTH. For
                    // example, a 40-byte file gives i = 0 and i = 20, so two operations.
                    UpdateOperation op = new UpdateOperation();
                    op.Id = reader.ReadInt32();
                    op.ValueOffset = reader.ReadInt64();
                    op.UtcTimeTicks = reader.ReadInt64();
                    result.Add(op);
                }

                return result;
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Byte size of one record: 4 for the int id plus 8 for each of the two longs. It must
        /// match what Serialize writes.
        /// </summary>
        const int UPDATE_OPERATION_LENGTH = 20;
    }
}
