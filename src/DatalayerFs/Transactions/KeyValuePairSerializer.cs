/*
 * Stores int-to-int pairs as consecutive 8-byte records, key then value, in an append-only file,
 * and rebuilds a dictionary from them. Both Serialize overloads open the file in append mode.
 * Single pairs and whole dictionaries can therefore be added to the same file over several calls.
 * Deserialize reads the records in file order and adds each one to a new dictionary.
 */
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Transactions
{
    internal static class KeyValuePairSerializer
    {
        internal static void Serialize(
            int key,
            int value,
            string path)
        {
            FileStream fileStream = new FileStream(
                path, FileMode.Append, FileAccess.Write);

            PlasticBinaryWriter writer = new PlasticBinaryWriter(fileStream);

            // NOTE: make sure the entry is 8 bytes in order to
            // support an appending mode

            try
            {
                writer.WriteInt32(key);
                writer.WriteInt32(value);
            }
            finally
            {
                writer.CloseFile();
            }
        }

        internal static void Serialize(
            Dictionary<int, int> dict,
            string path)
        {
            FileStream fileStream = new FileStream(
                path, FileMode.Append, FileAccess.Write);

            PlasticBinaryWriter writer = new PlasticBinaryWriter(fileStream);

            try
            {
                // Records are written in the dictionary's enumeration order, which the file then
                // keeps.
                foreach (var entry in dict)
                {
                    writer.WriteInt32(entry.Key);
                    writer.WriteInt32(entry.Value);
                }
            }
            finally
            {
                writer.CloseFile();
            }
        }

        internal static Dictionary<int, int> Deserialize(string path)
        {
            FileStream fileStream = new FileStream(path,
                FileMode.Open, FileAccess.Read);

            PlasticBinaryReader reader = new PlasticBinaryReader(fileStream);

            try
            {
                Dictionary<int, int> resultDictionary =
                    new Dictionary<int, int>();

                long endOfFile = fileStream.Length;
                // i counts bytes, 8 per pair, so a 24-byte file yields three entries.
                for (int i = 0; i < endOfFile; i += 8)
                {
                    // Arguments are evaluated left to right, so the key is read before the value.
                    // Add throws if the same key was appended twice to the file.
                    resultDictionary.Add(reader.ReadInt32(), reader.ReadInt32());
                }

                return resultDictionary;
            }
            finally
            {
                reader.Close();
            }
        }
    }
}
