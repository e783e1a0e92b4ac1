/*
 * Wraps a PushedFileList behind a version byte, and the list reads and writes its own body.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

using Codice.CM.Common.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class PushedFileListResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1, which matches the version-one check used on the reading side.
        /// </summary>
        public byte Version = 1;

        public PushedFileList PushedFileList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // PushedFileList must be set before serializing, or this throws
            // NullReferenceException.
            PushedFileList.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            // Built from a null argument and then filled in place from the stream.
            PushedFileList = new PushedFileList(null);
            PushedFileList.Deserialize(reader);
        }
    }
}
