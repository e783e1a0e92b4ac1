/*
 * Writes and reads a version byte followed by an array of marker infos. The static helpers encode
 * the array as a count, then each marker through a SerializedObjectManager built around a SEID
 * table, then that table itself. Reading reverses this and resolves each marker's Owner against
 * the SEID array read last.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class MarkerInfoListResponseMessage : INetworkMessage
    {
        public byte Version;
        public MarkerInfo[] MarkerInfoList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializeMarkerInfoArray(MarkerInfoList, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MarkerInfoList = DeserializeMarkerInfoArray(reader);
        }

        public static void SerializeMarkerInfoArray(
            MarkerInfo[] mkInfos, PlasticBinaryWriter writer)
        {
            // Null and empty arrays both write only a count of 0, with no SEID table after it. The
            // reader must therefore stop right after a zero count.
            if (mkInfos == null || mkInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(mkInfos.Length);

            // Handed to the manager and written only after every marker. Whatever the manager adds
            // to it while serializing is complete by that point.
            Hashtable seidTable = new Hashtable();

            SerializedObjectManager serializationMgr =
                new SerializedObjectManager(seidTable, true, true);

            foreach (MarkerInfo mkInfo in mkInfos)
                serializationMgr.SerializeMarkerInfo(mkInfo, writer);

            SerializationHelper seidHelper = new SerializationHelper();
            seidHelper.SerializeSEIDHashtable(seidTable, writer);
        }

        public static MarkerInfo[] DeserializeMarkerInfoArray(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            // Returns an empty array, not null, and reads nothing further, matching the early
            // return in SerializeMarkerInfoArray.
            if (count == 0)
                return new MarkerInfo[0];

            List<MarkerInfo> readInfos = new List<MarkerInfo>();

            SerializedObjectManager serializationMgr = new SerializedObjectManager(
                new Hashtable(), true, true);

            for (int i = 0; i < count; i++)
            {
                // The as-cast yields null if the returned object is not a MarkerInfo. The Owner
                // pass below skips such entries.
                readInfos.Add(serializationMgr.DeserializeMarkerInfo(reader)
                    as MarkerInfo);
            }

            MarkerInfo[] result = readInfos.ToArray();

            SerializationHelper seidHelper = new SerializationHelper();
            // Read after all markers to mirror the writer. Each marker's Owner is then resolved
            // against this array.
            SEID[] readSeids = seidHelper.DeserializeSEIDArray(reader);

            foreach (MarkerInfo markerInfo in result)
            {
                if (markerInfo == null)
                    continue;

                markerInfo.Owner = seidHelper.ResolveSEIDField(
                    markerInfo.Owner, readSeids);
            }

            return result;
        }
    }
}
