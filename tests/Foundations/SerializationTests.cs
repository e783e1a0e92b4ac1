using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Xunit;

namespace Tests.Foundations
{
    public class SerializationTests
    {
        [Fact]
        public void ChildItemsAreReadBackAsWritten()
        {
            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            SerializedObjectManager.SerializeChildItem(new ChildItem("src", 10, 11, 493), writer);
            SerializedObjectManager.SerializeChildItem(new ChildItem(null, 12, 13, 420), writer);
            writer.Flush();

            stream.Position = 0;
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            ChildItem first = (ChildItem)SerializedObjectManager.DeserializeChildItem(reader);
            ChildItem second = (ChildItem)SerializedObjectManager.DeserializeChildItem(reader);

            Assert.Equal("src", first.Name);
            Assert.Equal(10, first.DirectoryRevisionId);
            Assert.Equal(11, first.FileRevisionId);
            Assert.Equal(493, first.ItemFSProtection);
            Assert.Null(second.Name);
            Assert.Equal(13, second.FileRevisionId);
            Assert.Equal(stream.Length, reader.GetReadBytes());
            Assert.Equal(stream.Length, writer.GetWrittenBytes());
        }

        [Fact]
        public void ATruncatedMessageEndsWithEofException()
        {
            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            SerializedObjectManager.SerializeChildItem(new ChildItem("a.txt", 1, 2, 420), writer);
            writer.Flush();

            // The last field (an Int32) loses two of its bytes.
            byte[] truncated = new byte[stream.Length - 2];
            System.Array.Copy(stream.ToArray(), truncated, truncated.Length);

            PlasticBinaryReader reader = new PlasticBinaryReader(new MemoryStream(truncated));

            Assert.Throws<PlasticBinaryReader.EofException>(
                () => SerializedObjectManager.DeserializeChildItem(reader));
        }
    }
}
