/*
 * Base for objects that travel through .NET ISerializable as one byte array stored under a single
 * "data" entry. GetObjectData lets the subclass write to a Unicode PlasticBinaryWriter over a
 * memory stream and stores the bytes, compressed when CompressData is set. The protected
 * constructor reverses this: it uncompresses into a buffer and calls the subclass's Deserialize
 * only if a byte can be read. A null entry, produced in sink mode, leads to Deserialize(null), so
 * subclasses must accept a null reader.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;

using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public abstract class SerializationBase : ISerializable
    {
        const string SERIALIZATION_INFO_NAME_VALUE = "data";

        /// <summary>
        /// When true, GetObjectData stores null instead of bytes; the value is copied from
        /// SinkSerialization when the object is constructed.
        /// </summary>
        protected bool mbSerializeOnSink;

        public abstract void Serialize(PlasticBinaryWriter writer);
        public abstract void Deserialize(PlasticBinaryReader reader);

        public SerializationBase()
        {
            mbSerializeOnSink = SinkSerialization;
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (mbSerializeOnSink)
            {
                info.AddValue(SERIALIZATION_INFO_NAME_VALUE, null);
                return;
            }

            using (MemoryStream stream = new MemoryStream())
            {
                PlasticBinaryWriter writer = new PlasticBinaryWriter(stream, Encoding.Unicode);
                Serialize(writer);

                // Nothing was written, so the buffer is stored without compression or trimming.
                if (stream.Position == 0)
                {
                    info.AddValue(SERIALIZATION_INFO_NAME_VALUE, stream.GetBuffer());
                    return;
                }

                byte[] data = null;

                if (CompressData)
                {
                    data = mCompressor.Compress(stream.GetBuffer(), stream.Position);
                }
                else
                {
                    // GetBuffer returns the whole internal array, unused capacity included, so
                    // only the first Position bytes are copied.
                    data = new byte[stream.Position];
                    Buffer.BlockCopy(stream.GetBuffer(), 0, data, 0, data.Length);
                }

                info.AddValue(SERIALIZATION_INFO_NAME_VALUE, data);
                writer.Close();
            }
        }

        protected SerializationBase(SerializationInfo info, StreamingContext context)
        {
            byte[] data = (byte[])info.GetValue(SERIALIZATION_INFO_NAME_VALUE, typeof(byte[]));

            if (data == null)
            {
                // Derived deserialization constructors run after this call; what Deserialize sets
                // survives because their bodies here are empty.
                Deserialize(null);
                return;
            }

            byte[] uncompressed;
            int uncompressedSize;
            bool bUncompressed = mCompressor.Uncompress(
                data, data.Length, true, out uncompressed, out uncompressedSize);

            try
            {
                using (MemoryStream stream = new MemoryStream(uncompressed))
                {
                    PlasticBinaryReader reader = new PlasticBinaryReader(stream, Encoding.Unicode);

                    if (CanRead(reader))
                        Deserialize(reader);
                }
            }
            finally
            {
                // The buffer goes back to the shared pool only when Uncompress returned true and
                // produced bytes; the stream and reader must not be used past this point.
                if (uncompressedSize > 0 & bUncompressed)
                    FlexibleBufferPool.Shared.ReturnBuffer(uncompressed);
            }
        }

        /// <summary>
        /// Returns false at end of stream, and also when peeking throws, in which case the message
        /// is logged.
        /// </summary>
        public static bool CanRead(PlasticBinaryReader reader)
        {
            try
            {
                return reader.PeekByte() != -1;
            }
            catch (Exception e)
            {
                mLog.InfoFormat("PeekByte failed: {0}", e.Message);
                return false;
            }
        }

        protected static readonly ILog mLog = LogManager.GetLogger("Serialization");
        static Compression mCompressor = new Compression();

        /// <summary>
        /// These are process-wide switches. SinkSerialization is read only in the constructor, so
        /// changing it affects only instances created afterwards.
        /// </summary>
        public static bool CompressData = true;
        public static bool SinkSerialization = false;
    }
}
