/*
 * Returns license data from the server as a version-zero response. The license is flattened by two
 * private helpers that must keep the same field order. The license type is mapped to a one-byte
 * code, and dates travel as their tick counts so the reader can rebuild them with the DateTime
 * constructor.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class LicenseDataResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public LicenseData LicenseData;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializeLicenseData(LicenseData, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            LicenseData = DeserializeLicenseData(reader);
        }

        static void SerializeLicenseData(
            LicenseData lic,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt32(lic.UserNumber);

            // The type codes are 0 for limited date, 1 for limited days, and 2 for every other
            // license type.
            switch (lic.LicenseType)
            {
                case EnumLicenseType.eltLimitedDate:
                    writer.WriteByte(0);
                    break;
                case EnumLicenseType.eltLimitedDays:
                    writer.WriteByte(1);
                    break;
                default:
                    writer.WriteByte(2);
                    break;
            }

            writer.WriteInt32(lic.Edition);
            // Only Ticks are sent, so the DateTime's Kind is not carried, and the reader rebuilds
            // the date from the tick count alone.
            writer.WriteInt64(lic.ExpirationDate.Ticks);
            writer.WriteInt32(lic.NumberOfDays);
            writer.WriteString(lic.ClientName);
            writer.WriteInt64(lic.GenerationDate.Ticks);
            writer.WriteInt64(lic.Features);
        }

        static LicenseData DeserializeLicenseData(PlasticBinaryReader reader)
        {
            LicenseData result = new LicenseData();

            result.UserNumber = reader.ReadInt32();

            byte licenseType = reader.ReadByte();

            // Any code other than 0 or 1 decodes as eltUnlimited; for example, both 2 and 7 map
            // there.
            switch (licenseType)
            {
                case 0:
                    {
                        result.LicenseType = EnumLicenseType.eltLimitedDate;
                        break;
                    }
                case 1:
                    {
                        result.LicenseType = EnumLicenseType.eltLimitedDays;
                        break;
                    }
                default:
                    {
                        result.LicenseType = EnumLicenseType.eltUnlimited;
                        break;
                    }
            }

            result.Edition = reader.ReadInt32();
            result.ExpirationDate = new DateTime(reader.ReadInt64());
            result.NumberOfDays = reader.ReadInt32();
            result.ClientName = reader.ReadString();
            result.GenerationDate = new DateTime(reader.ReadInt64());
            result.Features = reader.ReadInt64();

            return result;
        }
    }
}
