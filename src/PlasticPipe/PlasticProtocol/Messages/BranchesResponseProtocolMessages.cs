/*
 * Response messages that carry branch data back as a single BranchInfo, a List of them or an array
 * of them. Each writes a version byte and then hands the payload to ObjectSerialization, which
 * owns the branch layout. The list and array forms both go through the same array routine, so both
 * are read with DeserializeBranchInfoArray.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class BranchInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public BranchInfo BranchInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The single branch uses its own routine rather than the array one, so it must be read
            // back with DeserializeSingleBranchInfo.
            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(
                reader);
        }
    }

    public class BranchInfoListResponseMessage : INetworkMessage
    {
        public byte Version;
        public List<BranchInfo> BranchInfoList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // ToArray needs BranchInfoList to be non-null. The list becomes an array because the
            // shared routine takes one, and it passes false as its third argument, as the array
            // form does.
            ObjectSerialization.SerializeBranchInfoArray(
                BranchInfoList.ToArray(), writer, false);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // Wraps the decoded array in a new List, so the receiver gets back the same type the
            // sender filled.
            BranchInfoList = new List<BranchInfo>(
                ObjectSerialization.DeserializeBranchInfoArray(reader));
        }
    }

    public class BranchInfoArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        public BranchInfo[] BranchInfoArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeBranchInfoArray(BranchInfoArray,
                writer, false);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            BranchInfoArray =
            ObjectSerialization.DeserializeBranchInfoArray(reader);
        }
    }
}
