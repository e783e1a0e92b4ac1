/*
 * Writes an array of RepositoryInfo as a count followed by, per repository, its id, name, internal
 * server name, GUID and a short owner key. One owner table for the whole array comes last. The
 * reader rebuilds each RepositoryInfo with a placeholder owner and replaces it once the table has
 * been read.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class RepositoryHandlerMessagesSerialization
    {
        public static void SerializeRepositoryInfoArray(RepositoryInfo[] repInfos, PlasticBinaryWriter writer)
        {
            // An empty array writes only the count 0 and no owner table. The reader returns at
            // count 0 before it would look for one.
            if (repInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(repInfos.Length);

            Hashtable objectsCache = new Hashtable();

            foreach(RepositoryInfo repInfo in repInfos)
            {
                SerializedObjectManager.SerializeRepId(repInfo.Id, writer);

                writer.WriteString(repInfo.Name);

                // A null internal server name is written as an empty string, so readers get an
                // empty value rather than null.
                string internalServerName = repInfo.GetInternalServerName();
                if (internalServerName == null)
                    writer.WriteString(string.Empty);
                else
                    writer.WriteString(internalServerName);

                SerializedObjectManager.SerializeGUID(repInfo.GUID, writer);
                // The owner is written as a short key taken from the shared cache. The cache
                // itself is written once, after the loop.
                writer.WriteInt16(SerializationHelper.GetObjectIdFromCache(repInfo.Owner, objectsCache));
            }

            // Serialize the Hashtable with the unknown owners
            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(objectsCache, writer);
        }

        public static RepositoryInfo[] DeserializeRepositoryInfoArray(
            PlasticBinaryReader reader)
        {
            // A null reader yields an empty array rather than an exception.
            if (reader == null)
                return new RepositoryInfo[0];

            int count = reader.ReadInt32();

            if (count == 0)
                return new RepositoryInfo[0];

            List<RepositoryInfo> readInfos = new List<RepositoryInfo>();

            for (int i = 0; i < count; i++)
            {
                RepId id = SerializedObjectManager.DeserializeRepId(reader);

                string name = reader.ReadString();

                string serverDisplayName = reader.ReadString();

                System.Guid guid = SerializedObjectManager.DeserializeGUID(reader);
                // The placeholder owner wraps the short key as a decimal string, so key 3 becomes
                // "3". It stays a placeholder until ResolveSEIDField maps it using the table read
                // below.
                SEID owner = new SEID(reader.ReadInt16().ToString(), false);

                readInfos.Add(new RepositoryInfo(id, name, serverDisplayName, guid, owner));
            }

            RepositoryInfo[] result = readInfos.ToArray();

            SerializationHelper helper = new SerializationHelper();
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            foreach (RepositoryInfo repInfo in result)
            {
                if (repInfo == null)
                    continue;

                repInfo.Owner = helper.ResolveSEIDField(repInfo.Owner, seids);
            }

            return result;
        }
    }
}
