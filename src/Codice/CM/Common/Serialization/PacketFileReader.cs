/*
 * Reads and writes file records: an Int16 mark, Int64 objId, Int16 compression, UInt64 segment, a
 * bool last-segment flag, an Int32 size and that many bytes. WriteFile produces this layout and
 * DoReadFileData parses it. An instance walks a DataPacket buffer, a UInt32 header followed by
 * records, and passes the packet's CryptoDataHandler; the static reads pass none. ReadOptions
 * flags decide whether the bytes are read or skipped, whether a buffer is allocated, and whether
 * encrypted data met without a handler throws.
 */
using System;
using System.Collections;
using System.IO;

using Codice.Utils;

namespace Codice.CM.Common.Serialization
{
    public class PacketFileReader
    {
        internal PacketFileReader(
            DataPacket packet, bool bFailOnNotDecryptedData)
        {
            mPacket = packet;
            mbFailOnNotDecryptedData = bFailOnNotDecryptedData;

            mData = new MemoryStream(mPacket.GetBuffer());
            mReader = new BinaryReader(mData);

            // Skips the UInt32 header, the same point Reset returns to. An empty packet is left at
            // position zero.
            if (!Eof())
                mReader.ReadUInt32();
        }

        public struct FileData
        {
            public long objId;
            public short compression;
            public ulong segment;
            public bool bLastSegment;
            public byte[] Data;

            /// <summary>
            /// Tests the archive bit in compression: 0x101 has it set and returns true, while 0x001
            /// does not.
            /// </summary>
            public bool IsArchivedData()
            {
                short nArchiveIdentifierBit = 0x100;

                return (compression & nArchiveIdentifierBit) == nArchiveIdentifierBit;
            }
        }

        /// <summary>
        /// Reads into the caller's existing Data buffer without allocating, so Data must already
        /// hold at least the record's size; returns that size.
        /// </summary>
        public static int ReadFileData(
            BinaryReader reader, ref FileData data)
        {
            return DoReadFileData(
                ref data,
                reader,
                null,
                ReadOptions.ReadData);
        }

        /// <summary>
        /// Allocates a buffer sized to the record, so Data is an empty array, not null, when the
        /// record carries no bytes.
        /// </summary>
        public static FileData ReadFileData(BinaryReader reader)
        {
            FileData result = new FileData();
            DoReadFileData(ref result,
                reader,
                null,
                ReadOptions.ReadData | ReadOptions.AllocateBuffer);
            return result;
        }

        public static void WriteFileData(
            FileData data,
            int dataSize,
            PlasticBinaryWriter writer)
        {
            WriteFile(
                data.objId,
                data.compression,
                data.segment,
                data.bLastSegment,
                data.Data,
                dataSize,
                writer);
        }

        public static void WriteFile(
            long objId,
            short compression,
            ulong segment,
            bool bLastSegment,
            byte[] data,
            int dataSize,
            PlasticBinaryWriter writer)
        {
            // write symbolic constant
            writer.WriteInt16(BIN_FILE_MARK);
            writer.WriteInt64(objId);
            writer.WriteInt16(compression);
            writer.WriteUInt64(segment);
            writer.WriteBool(bLastSegment);

            // A null buffer or a zero size writes size 0 and no bytes, which the readers turn into
            // empty data.
            if (data == null || dataSize == 0)
            {
                writer.WriteInt32(0);
                return;
            }
            writer.WriteInt32(dataSize);
            writer.WriteBytes(data, 0, dataSize);
        }

        internal static int DoReadFileData(
            ref FileData result,
            BinaryReader reader,
            CryptoDataHandler cryptoHandler,
            ReadOptions options)
        {
            // The mark is checked with CmAssert before any field is read.
            short nSymc = reader.ReadInt16();
            CmAssert.AssertTrue(nSymc == BIN_FILE_MARK);

            result.objId = reader.ReadInt64();
            result.compression = reader.ReadInt16();
            result.segment = reader.ReadUInt64();
            result.bLastSegment = reader.ReadBoolean();
            int size = reader.ReadInt32();

            CheckDataSize(reader, size);

            // Without ReadData the bytes are skipped by seeking, which leaves result.Data
            // untouched; the size is still returned.
            if ((options & ReadOptions.ReadData) == 0)
            {
                // Skip 'size' bytes
                reader.BaseStream.Seek(size, SeekOrigin.Current);
                return size;
            }

            return GetData(
                ref result,
                reader,
                size,
                cryptoHandler,
                options);
        }

        static void CheckDataSize(BinaryReader reader, int size)
        {
            if (size < 0)
                throw new InvalidDataException("Invalid file data size.");

            Stream stream = reader.BaseStream;
            // Example: Length 100, Position 80 and size 30 give 30 > 20, so this throws. Streams
            // that cannot seek skip this check.
            if (stream.CanSeek && size > stream.Length - stream.Position)
                throw new EndOfStreamException("File data size exceeds the available data.");
        }

        static int GetData(
            ref FileData result,
            BinaryReader reader,
            int size,
            CryptoDataHandler cryptoHandler,
            ReadOptions options)
        {
            // A zero size returns before any crypto handler is consulted.
            if (size == 0)
                return GetEmtpyData(ref result, options);

            if (cryptoHandler == null)
                return GetPlainData(ref result, reader, size, options);

            return GetCypheredData(
                ref result, reader, size, cryptoHandler, options);
        }

        static int GetEmtpyData(
            ref FileData result,
            ReadOptions options)
        {
            if (IsReadOptionEnabled(options, ReadOptions.AllocateBuffer))
                result.Data = new byte[0];
            return 0;
        }

        static int GetPlainData(
            ref FileData result,
            BinaryReader reader,
            int size,
            ReadOptions options)
        {
            // Runs before any bytes are read, so an encrypted record with no handler throws
            // without consuming its data.
            CheckPlainData(ref result, options);

            if (IsReadOptionEnabled(options, ReadOptions.AllocateBuffer))
                result.Data = new byte[size];

            reader.Read(result.Data, 0, size);

            return size;
        }

        static int GetCypheredData(
            ref FileData result,
            BinaryReader reader,
            int size,
            CryptoDataHandler cryptHandler,
            ReadOptions options)
        {
            size = cryptHandler.ReadCypheredData(
                ref result,
                reader,
                size,
                IsReadOptionEnabled(options, ReadOptions.AllocateBuffer));

            // The record's compression is replaced by what the handler's GetCompression returns
            // for it, after the ciphered bytes are read.
            result.compression = cryptHandler.GetCompression(
                result.compression);

            return size;
        }

        static void CheckPlainData(
            ref FileData result, ReadOptions options)
        {
            // Throws only when FailOnNotDecryptedData is set and CryptoDataHandler.IsEncrypted
            // reports the compression as encrypted. This path is reached only when no handler was
            // passed.
            if (!IsReadOptionEnabled(options, ReadOptions.FailOnNotDecryptedData))
                return;

            if (!CryptoDataHandler.IsEncrypted(result.compression))
                return;

            throw new CmException("CANNOT_DECRYPT_DATA", result.objId);
        }

        static bool IsReadOptionEnabled(
            ReadOptions options, ReadOptions option)
        {
            // True only when every bit of option is set. For options 3 (ReadData|AllocateBuffer)
            // and option 2, 3 & 2 is 2, so the result is true.
            return (options & option) == option;
        }

        public bool Eof()
        {
            return mData.Position == mPacket.GetSize();
        }

        public FileData ReadFileData()
        {
            FileData result = new FileData();

            ReadOptions options = ReadOptions.ReadData | ReadOptions.AllocateBuffer;
            if (mbFailOnNotDecryptedData)
                options |= ReadOptions.FailOnNotDecryptedData;

            DoReadFileData(
                ref result,
                mReader,
                mPacket.CryptoDataHandler,
                options);

            return result;                    
        }

        /// <summary>
        /// Reads only the header fields and skips the bytes, leaving data.Data as it was; returns
        /// the size of the skipped bytes.
        /// </summary>
        public int ReadFileMetadata(ref FileData data)
        {
            return DoReadFileData(
                ref data,
                mReader,
                null,
                ReadOptions.None);
        }

        public FileData[] ReadFileMetadatas()
        {
            ArrayList result = new ArrayList();

            while (!Eof())
            {
                FileData data = new FileData();
                DoReadFileData(
                    ref data,
                    mReader,
                    mPacket.CryptoDataHandler,
                    ReadOptions.None);
                result.Add(data);
            }

            // Seeks back to the first record, so later reads start from the beginning wherever
            // this loop started.
            Reset();
            return (FileData[])result.ToArray(typeof(FileData));
        }

        public void CloseRead()
        {
            // Each field is closed and set to null once, so a second call does nothing. Reset and
            // later reads need mReader and cannot follow this call.
            if (mReader != null)
            {
                mReader.Close();
                mReader = null;
            }
            if (mData != null)
            {
                mData.Close();
                mData = null;
            }
        }

        public void Reset()
        {
            mReader.BaseStream.Seek(sizeof(uint), SeekOrigin.Begin);
        }

        public bool BigPacketIsLast()
        {
            // Uses its own reader on the packet buffer so the main reader's position is untouched.
            // It reads the header and the first record's fields up to bLastSegment, and the Int64
            // read matches the UInt64 segment's width.
            MemoryStream lData = new MemoryStream(mPacket.GetBuffer());
            BinaryReader lReader = new BinaryReader(lData);
            lReader.ReadUInt32();
            lReader.ReadInt16();
            lReader.ReadInt64();
            lReader.ReadInt16();
            lReader.ReadInt64();
            bool lbLast = lReader.ReadBoolean();
            lReader.Close();
            return lbLast;
        }

        public int ReadFileData(ref FileData data)
        {
            // Reads the bytes into the caller's existing Data buffer, as the static overload does;
            // ciphered data goes through the packet's handler.
            ReadOptions options = ReadOptions.ReadData;
            if (mbFailOnNotDecryptedData)
                options |= ReadOptions.FailOnNotDecryptedData;

            return DoReadFileData(
                ref data,
                mReader,
                mPacket.CryptoDataHandler,
                options);
        }

        [Flags]
        internal enum ReadOptions
        {
            None = 0,
            ReadData = 1,
            AllocateBuffer = 2,
            FailOnNotDecryptedData = 4
        }

        const short BIN_FILE_MARK = 1;

        DataPacket mPacket;
        bool mbFailOnNotDecryptedData;
        MemoryStream mData;
        BinaryReader mReader;
    }
}
