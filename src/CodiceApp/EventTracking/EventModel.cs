/*
 * Defines the record kept for each tracked event and its binary form. Serialize writes the fields
 * in a fixed order and Deserialize reads them back in that same order, so the two methods must
 * change together; the Application field is present only in version 2 records.
 */
using System;
using System.IO;

namespace CodiceApp.EventTracking
{
    public class EventModel
    {
        public short Version { get; set; }
        public Guid Guid { get; set; }
        public short Type { get; set; }
        public short Name { get; set; }
        public short Application { get; set; }
        public string ExtraInfo { get; set; }
        public bool IsAchievement { get; set; }
        public string BuildNumber { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public static class EventModelSerialization
    {
        public static void Serialize(EventModel model, BinaryWriter writer)
        {
            writer.Write(model.Version);
            writer.Write(model.Guid.ToByteArray());
            writer.Write(model.Type);
            writer.Write(model.Name);
            // Null text is written as an empty string, so it reads back as empty, not null.
            writer.Write(model.ExtraInfo==null ? string.Empty : model.ExtraInfo);
            writer.Write(model.IsAchievement);
            // Only the ticks are stored, so the DateTime read back has Unspecified kind.
            writer.Write(model.Timestamp.Ticks);
            writer.Write(model.BuildNumber == null ? string.Empty : model.BuildNumber);

            if (model.Version == Versions.VERSION_2)
                writer.Write(model.Application);
        }

        public static EventModel Deserialize(BinaryReader reader)
        {
            EventModel result = new EventModel();
            result.Version = reader.ReadInt16();
            result.Guid = new Guid(reader.ReadBytes(16));
            result.Type = reader.ReadInt16();
            result.Name = reader.ReadInt16();
            result.ExtraInfo = reader.ReadString();
            result.IsAchievement = reader.ReadBoolean();
            result.Timestamp = new DateTime(reader.ReadInt64());
            result.BuildNumber = reader.ReadString();
            // Records of any other version carry no Application field and get -1.
            result.Application = (result.Version == Versions.VERSION_2) ?
                reader.ReadInt16() : (short)-1;

            return result;
        }

        public static class Versions
        {
            public const int VERSION_1 = 1;
            public const int VERSION_2 = 2;
        }
    }
}
