using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Carries an array of lock items plus a WkName string. After a 32-bit count, each item is
    /// written as a GUID and a path, and WkName follows the whole list. Deserialize reads the
    /// count, rebuilds that many items in order, then reads WkName.
    /// </summary>
    public class LockMessage : INetworkMessage
    {
        public byte Version;
        public LockItem[] Locks;
        public string WkName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Locks must be non-null here. An empty array writes a count of 0 and no items, so
            // WkName comes right after the count.
            writer.WriteInt32(Locks.Length);

            for (int i = 0; i < Locks.Length; i++)
            {
                SerializedObjectManager.SerializeGUID(Locks[i].ItemGuid, writer);
                writer.WriteString(Locks[i].CmPath);
            }

            writer.WriteString(WkName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int lockCount = reader.ReadInt32();
            List<LockItem> locks = new List<LockItem>();

            for (int i = 0; i < lockCount; i++)
            {
                // C# evaluates arguments left to right, so the GUID is read before the path,
                // matching the write order above.
                locks.Add(new LockItem(SerializedObjectManager.DeserializeGUID(reader), reader.ReadString()));
            }

            Locks = locks.ToArray();

            WkName = reader.ReadString();
        }
    }
}
