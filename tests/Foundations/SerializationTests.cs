using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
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

        [Fact]
        public void RevisionMergesWithAnEmptyLinkCanBeSentAgain()
        {
            RevisionMerge merge = new RevisionMerge();
            merge.SrcRevId = 5;
            merge.DstRevId = 6;
            merge.Type = MergeChangeType.Merged;
            merge.Link = new MergeLinkRealizationInfo();

            SerializedRevisionMerges received =
                SendRevisionMerges(new SerializedRevisionMerges(new RevisionMerge[] { merge }));
            SerializedRevisionMerges forwarded = SendRevisionMerges(received);

            RevisionMerge result = Assert.Single(forwarded.Data);
            Assert.Equal(6, result.DstRevId);
            Assert.Null(result.Link);
        }

        static SerializedRevisionMerges SendRevisionMerges(SerializedRevisionMerges merges)
        {
            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            merges.Serialize(writer);
            writer.Flush();

            stream.Position = 0;
            SerializedRevisionMerges result = new SerializedRevisionMerges(null);
            result.Deserialize(new PlasticBinaryReader(stream));
            return result;
        }
    }
}
