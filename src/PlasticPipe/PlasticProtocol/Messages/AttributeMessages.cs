/*
 * Defines the request and response messages for attribute operations. Each message is a set of
 * public fields with a Serialize method that writes them to a PlasticBinaryWriter and a
 * Deserialize method that reads them back in the same order. Every message starts with a version
 * byte, written by MethodVersion.Serialize and read through
 * MethodVersion.DeserializeCheckVersionZero. Most requests then carry a repository id, followed by
 * attribute ids, names, object ids or values. Collections go out as an Int32 count followed by
 * that many elements. Fields carry no tags or delimiters beyond those counts, so the reader
 * depends entirely on matching the writer's order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Carries a repository id and a whole AttributeInfo, whose encoding is left to
    /// ObjectSerialization in both directions.
    /// </summary>
    public class CreateAttributeMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public AttributeInfo AttributeInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // RepId is written before the attribute info, and Deserialize reads them in that
            // order; swapping either side would shift every later read.
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleAttributeInfo(AttributeInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeInfo = ObjectSerialization.DeserializeSingleAttributeInfo(reader);
        }
    }

    /// <summary>
    /// Identifies an attribute only by repository and a 64-bit id, with no name or definition.
    /// </summary>
    public class DeleteAttributeMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long AttributeId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Adds the new name after the id; the id must be read first because the string follows it on
    /// the wire.
    /// </summary>
    public class RenameAttributeMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long AttributeId;
        public string NewName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(AttributeId);
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
            NewName = reader.ReadString();
        }
    }

    /// <summary>
    /// Pairs one attribute id with a list of object ids and a separate list of values; each list
    /// travels with its own Int32 count.
    /// </summary>
    public class AddAttributesToObjectsMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long AttributeId;
        public LongArray ObjectIds;
        public String[] AttributeValues;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(AttributeId);
            // The count comes from ObjectIds.Length and the elements from ObjectIds.Data, and the
            // reader reads exactly that many Int64 values. Example: ids {10, 20} go out as Int32
            // 2, then Int64 10, then Int64 20.
            writer.WriteInt32(ObjectIds.Length);

            foreach (long objectId in ObjectIds.Data)
            {
                writer.WriteInt64(objectId);
            }

            // The values follow all the ids, so the reader must finish the id loop before it reads
            // this second count.
            writer.WriteInt32(AttributeValues.Length);

            foreach (string attributeValue in AttributeValues)
            {
                writer.WriteString(attributeValue);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();

            // A count of zero, or any negative count, skips the loop and yields an empty
            // LongArray.
            int nObjects = reader.ReadInt32();
            List<long> objectList = new List<long>();

            for (int i = 0; i < nObjects; i++)
            {
                objectList.Add(reader.ReadInt64());
            }

            ObjectIds = new LongArray(objectList.ToArray());

            // nObjects is reused for the value count, which is independent of the id count just
            // read.
            nObjects = reader.ReadInt32();
            List<string> attributeValues = new List<string>();

            for (int i = 0; i < nObjects; i++)
            {
                attributeValues.Add(reader.ReadString());
            }

            AttributeValues = attributeValues.ToArray();
        }
    }

    public class DeleteAttributeFromObjectMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ObjectId;
        public long AttributeId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ObjectId);
            writer.WriteInt64(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjectId = reader.ReadInt64();
            AttributeId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Looks an attribute up by id; its name-based counterpart below differs only in sending a
    /// string instead of an Int64.
    /// </summary>
    public class GetAttributeInfoMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long AttributeId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
        }
    }

    public class GetAttributeInfoByNameMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string AttributeName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(AttributeName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeName = reader.ReadString();
        }
    }

    /// <summary>
    /// ObjectIds is a non-generic IList here, unlike the IList&lt;long&gt; in the by-name variant
    /// that follows.
    /// </summary>
    public class GetAttributeRealizationForObjectsMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public IList ObjectIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt32(ObjectIds.Count);

            // The foreach cast unboxes each element to long, so the list must hold boxed long
            // values; an int element would throw InvalidCastException.
            foreach (long objectId in ObjectIds)
            {
                writer.WriteInt64(objectId);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int counter = reader.ReadInt32();
            // Deserialize always builds a List<long>, whatever list type the sender used.
            ObjectIds = new List<long>();
            for (int i = 0; i < counter; i++)
            {
                ObjectIds.Add(reader.ReadInt64());
            }
        }
    }

    public class GetAttributeRealizationForObjectsByAttNameMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string Attribute;
        public IList<long> ObjectIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // The attribute name comes before the id count, so the reader takes the string first
            // and only then the Int32 count.
            writer.WriteString(Attribute);
            writer.WriteInt32(ObjectIds.Count);

            foreach (long objectId in ObjectIds)
            {
                writer.WriteInt64(objectId);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            Attribute = reader.ReadString();

            int counter = reader.ReadInt32();
            ObjectIds = new List<long>();

            for (int i = 0; i < counter; i++)
            {
                ObjectIds.Add(reader.ReadInt64());
            }
        }
    }

    /// <summary>
    /// Same layout as the object-id variant, except that the elements are strings written with
    /// WriteString.
    /// </summary>
    public class GetAttributeRealizationForValuesMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string Attribute;
        public IList<String> Values;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteString(Attribute);
            writer.WriteInt32(Values.Count);

            foreach (string val in Values)
            {
                writer.WriteString(val);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            Attribute = reader.ReadString();

            int counter = reader.ReadInt32();
            Values = new List<string>();

            for (int i = 0; i < counter; i++)
            {
                Values.Add(reader.ReadString());
            }
        }
    }

    public class GetValuesForAttributeMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string AttributeName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(AttributeName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeName = reader.ReadString();
        }
    }

    /// <summary>
    /// Response carrying only the version and one AttributeInfo, with no repository id.
    /// </summary>
    public class AttributeInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.AttributeInfo AttributeInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleAttributeInfo(AttributeInfo, writer);
        }
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            AttributeInfo = ObjectSerialization.DeserializeSingleAttributeInfo(reader);
        }
    }

    public class AttributeRealizationInfoListResponseMessage : INetworkMessage
    {
        public byte Version;
        public List<AttributeRealizationInfo> AttrRealizationList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The list is copied into an array because the serializer takes an array; the copy
            // keeps the list's order.
            AttributeRealizationInfo[] arrayAttRealizationInfo =
                new AttributeRealizationInfo[AttrRealizationList.Count];

            AttrRealizationList.CopyTo(arrayAttRealizationInfo);

            ObjectSerialization.SerializeAttributeRealizationInfoArray(arrayAttRealizationInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // The deserialized array is wrapped in a new List so callers receive a growable list.
            AttrRealizationList = new List<AttributeRealizationInfo>(
                ObjectSerialization.DeserializeAttributeRealizationInfoArray(reader));
        }
    }

    public class ValuesForAttributeResponseMessage : INetworkMessage
    {
        public byte Version;
        public IList AttributeValues;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(AttributeValues.Count);

            // Each element is cast to string, so the IList must hold strings or the cast throws.
            foreach (string attVal in AttributeValues)
            {
                writer.WriteString(attVal);
            }
        }
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int nAttrValues = reader.ReadInt32();
            List<string> attributeValues = new List<string>();

            for (int i = 0; i < nAttrValues; i++)
            {
                attributeValues.Add(reader.ReadString());
            }

            // A string[] is stored in the IList field, so the received list is fixed-size: Add or
            // Remove on it throws NotSupportedException.
            AttributeValues = attributeValues.ToArray();
        }
    }
}
