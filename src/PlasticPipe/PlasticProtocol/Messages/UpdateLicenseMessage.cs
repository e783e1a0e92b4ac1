/*
 * Sends raw license bytes under version zero, as a 32-bit length followed by the bytes themselves.
 */
using System.IO;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateLicenseMessage : INetworkMessage
    {
        public byte Version = 0;

        public byte[] LicenseData;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(LicenseData.Length);
            writer.WriteBytes(LicenseData, 0, LicenseData.Length);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int bytesToRead = reader.ReadInt32();
            // A negative length is treated as corrupt input, while a length of zero yields an
            // empty array rather than null.
            if (bytesToRead < 0)
                throw new InvalidDataException(
                    "Invalid license data length: " + bytesToRead);

            using (MemoryStream data = new MemoryStream())
            {
                // Bytes are copied one at a time, so a length of 5 means five ReadByte calls and a
                // five-byte LicenseData.
                for (int i = 0; i < bytesToRead; i++)
                {
                    data.WriteByte(reader.ReadByte());
                }
                LicenseData = data.ToArray();
            }
        }
    }
}
