/*
 * Holds a byte buffer of serialized revision data with its used size, and hands out a writer or
 * readers over it. An mSize of -1 means a writer is active: GetWriter sets it, and
 * DataPacketWriter.EndWrite stores the real size, after which GetReader or GetObjectReader may be
 * used. The buffer is either supplied by the caller (FromBuffer, InitFromBuffer, deserialization)
 * or taken from FlexibleBufferPool.Shared by AllocateBuffer. Only the pooled buffer is given back,
 * by ReleaseBuffer or the finalizer. .NET serialization stores just the used bytes, unless
 * serialization is switched off through CustomChannel.
 */
using System;
using System.IO;
using System.Security.Permissions;
using System.Runtime.Serialization;

using Codice.CM.Common.Tree;
using Codice.Utils.Buffers;

namespace Codice.CM.Common.Serialization
{
    [Serializable()]
    public class DataPacket : ISerializable
    {
        /// <summary>
        /// This static switch is read only in the constructor. When it is true, new packets
        /// serialize as null unless EnableSerialize is called on them.
        /// </summary>
        public static bool CustomChannel = false;

        public DataPacket()
        {
            mbSerialize = !CustomChannel;
        }

        internal CryptoDataHandler CryptoDataHandler
        {
            get { return mCryptoDataHandler; }
        }

        /// <summary>
        /// Passing two nulls removes crypto handling, so writers emit plain bytes and compression
        /// values unchanged.
        /// </summary>
        public void SetCryptoInfo(
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor)
        {
            if (decryptor == null && encryptor == null)
            {
                mCryptoDataHandler = null;
                return;
            }

            mCryptoDataHandler = new CryptoDataHandler(
                decryptor,
                encryptor);
        }

        public void EnableFailOnNotDecryptedData()
        {
            mbFailOnNotDecryptedData = true;
        }

        public void DisableFailOnNotDecryptedData()
        {
            mbFailOnNotDecryptedData = false;
        }

        public PacketFileReader GetReader()
        {
            // A reader needs either a finished write or a buffer loaded with its size.
            CmAssert.AssertTrue(mSize > -1);
            return new PacketFileReader(this, mbFailOnNotDecryptedData);
        }

        public DataPacketWriter GetWriter()
        {
            // A second writer cannot be started while one is still active. A pool buffer is taken
            // only if the packet has no buffer yet.
            CmAssert.AssertTrue(!(mSize==-1));
            AllocateBuffer();
            mSize = -1;
            return new DataPacketWriter(this);
        }

        public ObjectInfoReader GetObjectReader()
        {
            CmAssert.AssertTrue(mSize > -1);
            return new ObjectInfoReader(this);
        }

        public byte[] GetBuffer()
        {
            return mBuffer;
        }

        /// <summary>
        /// Caller-supplied buffers are never returned to the pool. After a release mBuffer is null,
        /// so a later AllocateBuffer takes a fresh pool buffer.
        /// </summary>
        public void ReleaseBuffer()
        {
            if (mBufferAllocated)
            {
                FlexibleBufferPool.Shared.ReturnBuffer(mBuffer);
                mBuffer = null;
            }
        }

        public static DataPacket FromBuffer(byte[] buffer)
        {
            DataPacket packet = new DataPacket();
            packet.mBuffer = buffer;
            packet.mSize = buffer.Length;
            return packet;
        }

        public void InitFromBuffer(byte[] buffer)
        {
            mBuffer = buffer;
            mSize = buffer.Length;
        }

        /// <summary>
        /// Reads an int32 length and then that many bytes. A length below 0 or above the buffer's
        /// length is rejected. When a caller's buffer is already set, its length is the limit.
        /// </summary>
        public void InitFromReader(PlasticBinaryReader reader)
        {
            AllocateBuffer();

            int size = reader.ReadInt32();

            if (size < 0 || size > mBuffer.Length)
                throw new InvalidDataException(string.Format(
                    "Invalid data packet size {0}. Buffer size is {1}.",
                    size, mBuffer.Length));

            mSize = size;
            reader.ReadBytes(mBuffer, 0, (int)mSize);
        }

        internal bool IsWriting()
        {
            return mSize == -1;
        }

        public long GetSize()
        {
            return mSize;
        }

        public void EnableSerialize()
        {
            mbSerialize = true;
        }

        internal void SetSize(long size)
        {
            mSize = size;
        }

        //-----------------------------------
        // ISerializable methods
        //-----------------------------------

        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // With serialization off, null is stored. The deserializing constructor then leaves
            // mBuffer null and mSize at 0.
            if (!mbSerialize)
            {
                info.AddValue(SERIALIZATION_INFO_NAME_VALUE, null);
                return;
            }

            // Only the first mSize bytes are copied, because a pooled buffer is usually larger
            // than the data in it.
            byte[] buffer = new byte[mSize];

            System.Buffer.BlockCopy(
                mBuffer, 0, buffer, 0, (int)mSize);

            info.AddValue(SERIALIZATION_INFO_NAME_VALUE, buffer);
        }

        protected DataPacket(
            SerializationInfo info, StreamingContext context)
        {
            mBuffer = (byte[])info.GetValue(
                SERIALIZATION_INFO_NAME_VALUE, typeof(byte[]));

            // A deserialized buffer is not marked as pooled, so ReleaseBuffer never hands it to
            // the pool.
            if (mBuffer != null)
                mSize = mBuffer.Length;
        }

        //-----------------------------------

        void AllocateBuffer()
        {
            if (mBuffer == null)
            {
                mBufferAllocated = true;
                mBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                    Compression.BUFFER_SIZE_WHEN_UNCOMPRESSING);
            }
        }

        /// <summary>
        /// Returns a packet of sizeMBytes megabytes cut from a pseudo-random buffer that is
        /// generated once, under lock. For example, 4 returns the shared 4 MB array itself, 2
        /// returns a copy of its first 2 MB, and 5 or -1 return an empty packet.
        /// </summary>
        public static DataPacket GetIOStatsDataPacket(int sizeMBytes)
        {
            if (sizeMBytes < 0 || sizeMBytes > MaxPacketSizeInMB)
                return DataPacket.FromBuffer(new byte[0]);

            lock (syncLock)
            {
                if (mIOStatsRandomBuffer == null)
                {
                    mIOStatsRandomBuffer = InitIOStatsDataPacket();
                }
            }

            if (sizeMBytes == MaxPacketSizeInMB)
                return DataPacket.FromBuffer(mIOStatsRandomBuffer);

            byte[] result = new byte[sizeMBytes * 1024 * 1024];

            System.Array.Copy(
                mIOStatsRandomBuffer, result, result.Length);

            return DataPacket.FromBuffer(result);
        }

        static byte[] InitIOStatsDataPacket()
        {
            byte[] result = new byte[MaxPacketSizeInBytes];

            // The fixed seed makes System.Random produce the same bytes on every call within a
            // given runtime.
            Random rnd = new Random(IOStatsSeed);
            rnd.NextBytes(result);
            return result;
        }

        /// <summary>
        /// The finalizer returns the pooled buffer if ReleaseBuffer was never called.
        /// </summary>
        ~DataPacket()
        {
            ReleaseBuffer();
        }

        const string SERIALIZATION_INFO_NAME_VALUE = "data";

        byte[] mBuffer;
        /// <summary>
        /// -1 while a writer is active; otherwise the number of bytes in use in mBuffer.
        /// </summary>
        long mSize;
        bool mbSerialize = true;
        bool mBufferAllocated;

        bool mbFailOnNotDecryptedData = false;

        CryptoDataHandler mCryptoDataHandler = null;

        static object syncLock = new object();
        static byte[] mIOStatsRandomBuffer = null;

        const int IOStatsSeed = 2097151; // 2^21 - 1
        const int MaxPacketSizeInMB = 4;
        const int MaxPacketSizeInBytes = MaxPacketSizeInMB * 1024 * 1024;
    }
}
