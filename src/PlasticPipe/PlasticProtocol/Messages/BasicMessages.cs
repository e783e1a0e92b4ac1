/*
 * Defines general-purpose messages that each wrap one value (a bool, Int32, Int64, string, string
 * array, GUID, security id, byte array or data packet) or carry nothing. Every message starts with
 * the same version byte, and Serialize and Deserialize mirror each other field for field. Absent
 * payloads are framed explicitly: StringMessage sends a presence flag, ByteArrayMessage sends a
 * length of -1, and DataPacketMessage writes a zero size. ByteArrayMessage reads its payload in
 * bounded chunks and grows its buffer as data arrives.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;
using Codice.Utils;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class BoolResponseMessage : INetworkMessage
    {
        public byte Version;
        public bool Response;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteBool(Response);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Response = reader.ReadBoolean();
        }
    }

    public class Int32Message : INetworkMessage
    {
        public byte Version;
        public int Int32;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(Int32);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Int32 = reader.ReadInt32();
        }
    }

    public class Int64ResponseMessage : INetworkMessage
    {
        public byte Version;
        public long Response;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt64(Response);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Response = reader.ReadInt64();
        }
    }

    public class StringMessage : INetworkMessage
    {
        public byte Version;
        public string Str;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The flag lets null survive the round trip: a null string sends only false, and
            // Deserialize then leaves Str unassigned.
            writer.WriteBool(Str != null);
            if (Str != null)
                writer.WriteString(Str);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            if (reader.ReadBoolean())
                Str = reader.ReadString();
        }
    }

    public class StringArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        public string[] Response;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // An empty array sends only a count of 0 and deserializes as an empty array, not null.
            writer.WriteInt32(Response.Length);
            for (int i = 0; i < Response.Length; i++)
            {
                writer.WriteString(Response[i]);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int nResponses = reader.ReadInt32();
            List<string> responses = new List<string>();

            for (int i = 0; i < nResponses; i++)
            {
                responses.Add(reader.ReadString());
            }

            Response = responses.ToArray();
        }
    }

    /// <summary>
    /// Carries only the version byte; TriggerHandlerStub returns it for operations that have no
    /// result.
    /// </summary>
    public class VoidMessage : INetworkMessage
    {
        public byte Version;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
        }
    }

    public class DataPacketMessage : INetworkMessage
    {
        public byte Version;
        public DataPacket DataPacket;

        public void Serialize(PlasticBinaryWriter writer)
        {
            // The finally block releases the packet's buffer whenever a packet is set, whether the
            // write completes or throws.
            try
            {
                MethodVersion.Serialize(writer, Version);

                if (DataPacket == null)
                {
                    writer.WriteInt32(0); // serialize zero buffer size
                    return;
                }

                byte[] buffer = DataPacket.GetBuffer();

                // Only the first GetSize bytes of the buffer are written, preceded by that size
                // narrowed to int.
                writer.WriteInt32((int)DataPacket.GetSize());
                writer.WriteBytes(buffer, 0, (int)DataPacket.GetSize());
            }
            finally
            {
                if (DataPacket != null)
                    DataPacket.ReleaseBuffer();
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // The packet reads its own contents from the reader, starting right after the version
            // byte.
            DataPacket = new DataPacket();
            DataPacket.InitFromReader(reader);
        }
    }

    public class SEIDMessage : INetworkMessage
    {
        public byte Version;
        public SEID SEID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedSecurityObjectManager.SerializeSEID(SEID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            SEID = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    public class GuidMessage : INetworkMessage
    {
        public byte Version;
        public Guid Guid;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(Guid, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);
        }
    }

    public class ByteArrayMessage : INetworkMessage
    {
        public byte Version;
        public byte[] ByteArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (ByteArray == null)
            {
                // -1 marks a null array, so null and an empty array (length 0) stay distinct after
                // deserializing.
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(ByteArray.Length);
            writer.WriteBytes(ByteArray, 0, ByteArray.Length);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int nBytes = reader.ReadInt32();

            // On -1 ByteArray stays unassigned. Any other negative count makes the array
            // allocation below throw.
            if (nBytes == -1)
                return;

            // The buffer starts at no more than one chunk and grows only as bytes are read,
            // instead of taking the declared length up front. Example: nBytes 200000 starts at
            // 65536, grows to 131072, then to 200000, over four reads ending with 3392 bytes.
            ByteArray = new byte[Math.Min(nBytes, READ_CHUNK_SIZE)];
            int offset = 0;

            while (offset < nBytes)
            {
                int chunk = Math.Min(nBytes - offset, READ_CHUNK_SIZE);

                if (ByteArray.Length < offset + chunk)
                {
                    // The new size at least fits the next chunk and otherwise doubles, capped at
                    // nBytes. Example: length 131072 with offset+chunk 196608 gives max(196608,
                    // min(262144, 200000)) = 200000.
                    int newSize = Math.Max(offset + chunk,
                        (int)Math.Min((long)ByteArray.Length * 2, nBytes));
                    Array.Resize(ref ByteArray, newSize);
                }

                // Each chunk is read whole into the current offset, or EofException is thrown.
                reader.ReadBytes(ByteArray, offset, chunk);
                offset += chunk;
            }
        }

        /// <summary>
        /// 64 KiB limits both the size of each read and the initial allocation.
        /// </summary>
        private const int READ_CHUNK_SIZE = 64 * 1024;
    }
}
