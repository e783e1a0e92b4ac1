/*
 * Carries archive and unarchive requests for one repository as binary messages. Each class writes
 * a version byte first and then its fields in a fixed order, and its Deserialize reads them back
 * in that same order, so the two methods must change together. ArchiveDataMessage sends a
 * count-prefixed list of revision segments plus a volume id, a comment and a base file name.
 * UnarchiveDataMessage sends only the repository id and a list of revision ids.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ArchiveDataMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public ArchiveSegment[] Segments;
        public Guid Volume;
        public string Comment;
        public String BaseFileName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // The segment count goes before the segments so the reader can size its array.
            // Segments must be non-null here because its Length is read.
            writer.WriteInt32(Segments.Length);
            for (int i = 0; i < Segments.Length; i++)
                SerializeArchiveSegment(Segments[i], writer);

            SerializedObjectManager.SerializeGUID(Volume, writer);
            // A null Comment is written as an empty string, so after a round trip it comes back as
            // empty rather than null.
            if (Comment == null)
                writer.WriteString(String.Empty);
            else
                writer.WriteString(Comment);
            writer.WriteString(BaseFileName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // Reads the count written by Serialize. A negative count makes the array allocation
            // throw before any segment is read.
            int numArchiveSegments = reader.ReadInt32();
            Segments = new ArchiveSegment[numArchiveSegments];
            for (int i = 0; i < numArchiveSegments; i++)
                Segments[i] = DeserializeArchiveSegment(reader);

            Volume = SerializedObjectManager.DeserializeGUID(reader);
            Comment = reader.ReadString();
            BaseFileName = reader.ReadString();
        }

        static void SerializeArchiveSegment(
            ArchiveSegment segment, PlasticBinaryWriter writer)
        {
            // Each segment is written as RevId, Segment and bLast, and DeserializeArchiveSegment
            // reads them back in that same order.
            writer.WriteInt64(segment.RevId);
            writer.WriteUInt64(segment.Segment);
            writer.WriteBool(segment.bLast);
        }

        static ArchiveSegment DeserializeArchiveSegment(
            PlasticBinaryReader reader)
        {
            return new ArchiveSegment()
            {
                RevId = reader.ReadInt64(),
                Segment = reader.ReadUInt64(),
                bLast = reader.ReadBoolean()
            };
        }
    }

    public class UnarchiveDataMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public LongArray RevIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            RevIds.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // The LongArray is created empty and then filled from the stream by its own
            // Deserialize.
            RevIds = new LongArray(null);
            RevIds.Deserialize(reader);
        }
    }
}
