/*
 * Round-trips protocol objects through PlasticBinaryWriter and PlasticBinaryReader over in-memory
 * streams and checks what comes back. Each test writes, flushes, then rewinds or copies the stream
 * and reads the objects back in the order they were written. The tests cover child items (one with
 * a null name), a payload cut short, a revision merge with an empty link that is sent a second
 * time, and large byte arrays read from a stream that returns at most 1000 bytes per read.
 * SendRevisionMerges is the shared helper that does one write and read round trip.
 */
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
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
            // The second item has a null name, so the format must carry a null string and read it
            // back as null rather than empty.
            SerializedObjectManager.SerializeChildItem(new ChildItem(null, 12, 13, 420), writer);
            // Flush before rewinding, so any bytes the writer still buffers are in the stream when
            // reading starts.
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
            // Both counters equal the stream length: the reader consumed exactly the bytes the
            // writer produced, with nothing left over or read twice.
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

            // The reader reports running out of bytes with its own EofException instead of
            // returning a partly filled item.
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
            // An empty link object; after one round trip Link reads back as null, so the second
            // send checks that a null link can be serialized too.
            merge.Link = new MergeLinkRealizationInfo();

            SerializedRevisionMerges received =
                SendRevisionMerges(new SerializedRevisionMerges(new RevisionMerge[] { merge }));
            // The received object, whose merge now has a null Link, is serialized again as a
            // forwarding server would.
            SerializedRevisionMerges forwarded = SendRevisionMerges(received);

            RevisionMerge result = Assert.Single(forwarded.Data);
            Assert.Equal(6, result.DstRevId);
            Assert.Null(result.Link);
        }

        [Fact]
        public void ByteArraysArrivingInShortReadsAreReadWhole()
        {
            // 100 * 1024 = 102400 bytes; through ShortReadStream this needs at least 103 reads of
            // up to 1000 bytes, so a reader that relied on one Read call would get only the first
            // 1000.
            byte[] data = new byte[100 * 1024];
            // A fixed seed keeps the payload the same on every run.
            new System.Random(7).NextBytes(data);

            MemoryStream stream = new ShortReadStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            new ByteArrayMessage { ByteArray = data }.Serialize(writer);
            new DataPacketMessage { DataPacket = DataPacket.FromBuffer(data) }.Serialize(writer);
            // The trailing 42 is read last: it only comes out right if both messages consumed
            // exactly their own bytes.
            writer.WriteInt32(42);
            writer.Flush();

            stream.Position = 0;
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            ByteArrayMessage array = new ByteArrayMessage();
            array.Deserialize(reader);
            DataPacketMessage packet = new DataPacketMessage();
            packet.Deserialize(reader);

            Assert.Equal(data, array.ByteArray);
            // Only the first data.Length bytes of the packet's buffer are compared.
            Assert.Equal(data, packet.DataPacket.GetBuffer()[..data.Length]);
            Assert.Equal(42, reader.ReadInt32());
        }

        /// <summary>
        /// Hands out at most 1000 bytes a read, as a network stream may.
        /// </summary>
        class ShortReadStream : MemoryStream
        {
            public override int Read(byte[] buffer, int offset, int count)
            {
                // Smaller requests pass through unchanged; larger ones are capped at 1000 bytes.
                return base.Read(buffer, offset, System.Math.Min(count, 1000));
            }
        }

        static SerializedRevisionMerges SendRevisionMerges(SerializedRevisionMerges merges)
        {
            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            merges.Serialize(writer);
            writer.Flush();

            stream.Position = 0;
            // Starts with no data; Deserialize fills it from the reader.
            SerializedRevisionMerges result = new SerializedRevisionMerges(null);
            result.Deserialize(new PlasticBinaryReader(stream));
            return result;
        }
    }
}
