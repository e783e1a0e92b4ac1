/*
 * Carries an array of lock items, written as a 32-bit count followed by a GUID and a path for each
 * item. Deserialize reads the count and rebuilds that many items in order. Only version 0 is
 * accepted.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UnlockMessage : INetworkMessage
    {
        public byte Version;
        public LockItem[] Locks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Locks must be non-null. An empty array writes just a count of 0 and nothing after
            // it.
            writer.WriteInt32(Locks.Length);

            for (int i = 0; i < Locks.Length; i++)
            {
                SerializedObjectManager.SerializeGUID(Locks[i].ItemGuid, writer);
                writer.WriteString(Locks[i].CmPath);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int lockCount = reader.ReadInt32();
            List<LockItem> locks = new List<LockItem>();

            for (int i = 0; i < lockCount; i++)
            {
                // C# evaluates arguments left to right, so the GUID is read before the path, as
                // they were written above.
                locks.Add(new LockItem(SerializedObjectManager.DeserializeGUID(reader), reader.ReadString()));
            }

            Locks = locks.ToArray();
        }
    }
}
