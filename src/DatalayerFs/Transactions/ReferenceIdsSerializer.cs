/*
 * Appends int ids as raw 4-byte values to a file and reads the whole file back as a list in write
 * order. Each Serialize call adds to whatever the file already holds. Ids from several calls
 * therefore end up in one list, duplicates included.
 */
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Transactions
{
    internal static class ReferenceIdsSerializer
    {
        internal static void Serialize(
            ICollection<int> ids,
            string path)
        {
            FileStream fileStream = new FileStream(
                path, FileMode.Append, FileAccess.Write);

            PlasticBinaryWriter writer = new PlasticBinaryWriter(fileStream);
            try
            {
                foreach (int id in ids)
                {
                    writer.WriteInt32(id);
                }
            }
            finally
            {
                writer.CloseFile();
            }
        }

        internal static List<int> Deserialize(string path)
        {
            FileStream fileStream = new FileStream(path,
                FileMode.Open, FileAccess.Read);

            PlasticBinaryReader reader = new PlasticBinaryReader(fileStream);
            try
            {
                List<int> result = new List<int>();

                long endOfFile = fileStream.Length;
                // sizeof(int) is 4, so a 12-byte file yields three ids.
                for (int i = 0; i < endOfFile; i += sizeof(int))
                {
                    result.Add(reader.ReadInt32());
                }

                return result;
            }
            finally
            {
                reader.Close();
            }
        }
    }
}
