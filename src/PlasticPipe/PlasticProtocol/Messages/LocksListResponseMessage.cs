/*
 * Writes a 32-bit count, then four values per lock: the item's GUID and CmPath, then the SEIDData
 * and WkName strings. Deserialize reads the count and rebuilds each LockInfo from the same four
 * values in the same order.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class LocksListResponseMessage : INetworkMessage
    {
        public byte Version;
        public IList<LockInfo> Locks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Locks must be non-null. A count of 0 writes no entries, and the reader stops right
            // after it.
            writer.WriteInt32(Locks.Count);

            for (int i = 0; i < Locks.Count; i++)
            {
                SerializedObjectManager.SerializeGUID(Locks[i].ItemLock.ItemGuid, writer);
                writer.WriteString(Locks[i].ItemLock.CmPath);
                writer.WriteString(Locks[i].SEIDData);
                writer.WriteString(Locks[i].WkName);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int count = reader.ReadInt32();
            // A new list is always created, so Locks is empty rather than null when the count is
            // 0.
            Locks = new List<LockInfo>();

            for (int i = 0; i < count; i++)
            {
                LockItem itemLock = new LockItem(SerializedObjectManager.DeserializeGUID(reader), reader.ReadString());
                // Arguments are evaluated left to right, so the strings are read in the order
                // SEIDData and WkName were written and passed to the constructor in that order.
                Locks.Add(new LockInfo(itemLock, reader.ReadString(), reader.ReadString()));
            }
        }
    }
}
