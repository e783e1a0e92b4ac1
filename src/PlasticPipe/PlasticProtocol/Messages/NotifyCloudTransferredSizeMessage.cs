/*
 * Holds two separate pieces. The first is a message reporting how many bytes of a repository's
 * cloud data were transferred and in which direction; it writes version two, accepts versions one
 * and two, and encodes the transfer type according to that version. The second, InputDiscarder,
 * skips the rest of an unsupported request. It turns off read buffering and slides a window over
 * incoming bytes until it finds a fixed marker. The marker must be followed by a 64-bit length
 * equal to the bytes read since the request began, less the marker and the length; buffering is
 * then restored.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class NotifyCloudTransferredSizeMessage : INetworkMessage
    {
        /// <summary>
        /// Serialize writes version two by default; setting Version to one switches the transfer
        /// type to the older boolean encoding.
        /// </summary>
        public byte Version = 2;

        public RepId RepId;
        public ulong DataSizeInBytes;
        public ulong TransferredSize;
        public TransferType Type;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteUInt64(DataSizeInBytes);
            writer.WriteUInt64(TransferredSize);
            SerializeTransferType(Type, Version, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version actually read is stored, so DeserializeTransferType can decode the
            // matching encoding.
            Version = MethodVersion.DeserializedCheckVersion(reader, 1, 2);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            DataSizeInBytes = reader.ReadUInt64();
            TransferredSize = reader.ReadUInt64();
            Type = DeserializeTransferType(reader, Version);
        }

        /// <summary>
        /// Version one carries only a boolean, where true means Uploaded, so every other type is
        /// sent as false. Later versions send the enum value as one byte.
        /// </summary>
        static void SerializeTransferType(TransferType type, byte version, PlasticBinaryWriter writer)
        {
            if (version == 1)
            {
                writer.WriteBool(type == TransferType.Uploaded);
                return;
            }

            writer.WriteByte((byte)type);
        }

        static TransferType DeserializeTransferType(PlasticBinaryReader reader, byte version)
        {
            // Under version one a false flag is read back as Downloaded, so only Uploaded and
            // Downloaded can round-trip in that version.
            if (version == 1)
            {
                if (reader.ReadBoolean())
                    return TransferType.Uploaded;

                return TransferType.Downloaded;
            }

            return (TransferType)reader.ReadByte();
        }

    }

    public static class InputDiscarder
    {
        /// <summary>
        /// Ten-byte marker the reader looks for before the 64-bit discard length; its length is
        /// also subtracted in CalculateBytesToDiscard.
        /// </summary>
        internal static byte[] DiscardSequence =
            new byte[] { 10, 13, 1, 0, 5, 10, 13, 1, 0, 5 };

        /// <summary>
        /// Consumes stream bytes up to and including the marker and a matching length. requestStart
        /// is the reader's read-byte count at the point the request began.
        /// </summary>
        public static void DiscardPending(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, int requestStart)
        {
            // don't read from the cache because we want to get rid of everything pending
            try
            {
                StreamStack.StopReadBuffering(reader);

                System.Collections.Generic.Queue<byte> discardQ =
                    new System.Collections.Generic.Queue<byte>();

                // Fills the window with as many bytes as the marker has, so SameSequence can
                // compare every position.
                for (int i = 0; i < DiscardSequence.Length; i++)
                {
                    discardQ.Enqueue(reader.ReadByte());
                }

                System.Collections.Generic.Queue<byte> enqueuedRead =
                    new System.Collections.Generic.Queue<byte>();

                while (true)
                {
                    // When the window matches the marker, the next eight bytes are taken as a
                    // length. If the window does not match, or the length fails the check, the
                    // loop slides the window by one byte and keeps scanning.
                    if (SameSequence(DiscardSequence, discardQ))
                    {
                        if (DiscardWasRequested(discardQ, enqueuedRead, reader, requestStart))
                        {
                            mLog.InfoFormat("Discarded input from unsupported method call. " +
                                "Bytes to discard {0}", CalculateBytesToDiscard(requestStart, reader));

                            return;
                        }
                    }

                    // Slides the window by dropping its oldest byte and taking the next one, using
                    // pushed-back bytes before fresh stream bytes.
                    discardQ.Dequeue();
                    discardQ.Enqueue(ReadByte(reader, enqueuedRead));
                }
            }
            finally
            {
                StreamStack.StartReadBuffering(reader);
            }
        }

        static bool DiscardWasRequested(
            System.Collections.Generic.Queue<byte> discardQ,
            System.Collections.Generic.Queue<byte> enqueuedRead,
            Codice.CM.Common.Serialization.PlasticBinaryReader reader,
            int requestStart)
        {
            // Reads the candidate length, drawing first on any bytes pushed back by an earlier
            // failed check.
            long bytesToDiscard = ReadInt64(reader, enqueuedRead);

            if (!DiscardIsExpected(requestStart, bytesToDiscard, reader))
            {
                // A wrong length may still contain the start of the real marker, so its eight
                // bytes are pushed back to be scanned again instead of being lost.
                EnqueueBytes(enqueuedRead, bytesToDiscard);
                return false;
            }

            return true;
        }

        static bool DiscardIsExpected(int requestStart, long bytesToDiscard,
            Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            return bytesToDiscard == CalculateBytesToDiscard(requestStart, reader);
        }

        static long CalculateBytesToDiscard(int requestStart,
            Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            // Subtracts requestStart, the marker and the eight-byte length from the bytes read so
            // far. For example, with 100 bytes read and requestStart 40, the length must equal 100
            // - 40 - 10 - 8 = 42.
            return (reader.GetReadBytes() - requestStart) - DiscardSequence.Length - sizeof(long);
        }

        static void EnqueueBytes(System.Collections.Generic.Queue<byte> enqueuedRead,
            long bytesToEnqueue)
        {
            // BitConverter gives the bytes in machine order, the same order the helper ReadInt64
            // reassembles with ToInt64.
            byte[] bytesToEnqueueRaw = System.BitConverter.GetBytes(bytesToEnqueue);

            for (int i = 0; i < bytesToEnqueueRaw.Length; i++)
            {
                enqueuedRead.Enqueue(bytesToEnqueueRaw[i]);
            }
        }

        static byte ReadByte(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader,
            System.Collections.Generic.Queue<byte> queued)
        {
            if (queued.Count > 0)
                return queued.Dequeue();

            return reader.ReadByte();
        }

        static long ReadInt64(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader,
            System.Collections.Generic.Queue<byte> queued)
        {
            // With nothing queued, the length comes directly from the reader. Otherwise it is
            // assembled byte by byte, queued bytes first and then stream bytes.
            if (queued.Count == 0)
                return reader.ReadInt64();

            byte[] buf = new byte[sizeof(long)];

            for (int i = 0; i < buf.Length; i++)
            {
                if (queued.Count > 0)
                {
                    buf[i] = queued.Dequeue();
                    continue;
                }

                buf[i] = reader.ReadByte();
            }

            return System.BitConverter.ToInt64(buf, 0);
        }

        static bool SameSequence(byte[] sequence, System.Collections.Generic.Queue<byte> q)
        {
            // Compares the window against the marker position by position and returns at the first
            // difference; the queue must hold at least as many bytes as the marker.
            byte[] qarray = q.ToArray();

            bool bIsSameSerialization = true;

            for (int i = 0; i < sequence.Length; i++)
            {
                bIsSameSerialization &= sequence[i] == qarray[i];

                if (!bIsSameSerialization)
                    return false;
            }

            return true;
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("PlasticProto.ConnectionFromClient");
    }
}
