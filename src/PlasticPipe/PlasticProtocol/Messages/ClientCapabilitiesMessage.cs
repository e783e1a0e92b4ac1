/*
 * A fixed six-byte capabilities block that a client sends to a server: a leading byte, a
 * capability byte, a compression byte and three reserved bytes. Clients build it with
 * CreateForClient and send it with Write. Servers rebuild it with CreateForServer, either from a
 * raw buffer or from a reader, in the same byte order Write uses. They then query it with the
 * internal helpers.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ClientCapabilitiesMessage
    {
        /// <summary>
        /// Bit flags for the capability byte. The low three bits have no names here because
        /// GetVersion reads them as a number.
        /// </summary>
        [System.Flags]
        public enum BasicClientCapabilities : byte
        {
            None = 0,
            StartSsl = 16,  
            SkipNegotiation = 128
        }

        [System.Flags]
        public enum ZipOptions : byte
        {
            None = 0,
            /// <summary>
            /// Bit 0 of the compression byte, and the only bit SupportsLz4 tests.
            /// </summary>
            Lz4 = 1,
        }

        /// <summary>
        /// Sent first; CreateForClient always sets it to 0.
        /// </summary>
        private byte mZeroes;
        private byte mBasicClientCapabilities;
        private byte mZipOptions;
        /// <summary>
        /// Reserved bytes that CreateForClient zeroes and CreateForServer keeps as read, so the
        /// block is always six bytes long.
        /// </summary>
        private byte mFuture00;
        private byte mFuture01;
        private byte mFuture02;

        internal bool SkipNegotiation()
        {
            return mBasicClientCapabilities == (byte)BasicClientCapabilities.SkipNegotiation;
        }

        internal bool StartSsl()
        {
            // Tests bit 4 alone, so other bits set beside it do not matter; 0x13 gives true.
            return (mBasicClientCapabilities & (byte)BasicClientCapabilities.StartSsl) == (byte)BasicClientCapabilities.StartSsl;
        }

        internal byte GetVersion()
        {
            // Masks the low three bits, so the version ranges from 0 to 7. For example, 0x13
            // (StartSsl plus 3) gives 3.
            return (byte)(mBasicClientCapabilities & 0x07);
        }

        internal bool SupportsLz4()
        {
            return (mZipOptions & (byte)ZipOptions.Lz4) == (byte)ZipOptions.Lz4;
        }

        /// <summary>
        /// This byte order is the wire format and must match both readers in CreateForServer.
        /// </summary>
        public void Write(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            writer.WriteByte(mZeroes);
            writer.WriteByte(mBasicClientCapabilities);
            writer.WriteByte(mZipOptions);
            writer.WriteByte(mFuture00);
            writer.WriteByte(mFuture01);
            writer.WriteByte(mFuture02);
        }

        public static class CreateForServer
        {
            /// <summary>
            /// The buffer needs at least six bytes; a shorter one throws IndexOutOfRangeException
            /// at the first missing index.
            /// </summary>
            internal static ClientCapabilitiesMessage FromBuffer(byte[] buffer)
            {
                ClientCapabilitiesMessage result = new ClientCapabilitiesMessage();
                result.mZeroes = buffer[0];
                result.mBasicClientCapabilities = buffer[1];
                result.mZipOptions = buffer[2];
                result.mFuture00 = buffer[3];
                result.mFuture01 = buffer[4];
                result.mFuture02 = buffer[5];
                return result;
            }

            public static ClientCapabilitiesMessage FromReader(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
            {
                ClientCapabilitiesMessage result = new ClientCapabilitiesMessage();
                result.mZeroes = reader.ReadByte();
                result.mBasicClientCapabilities = reader.ReadByte();
                result.mZipOptions = reader.ReadByte();
                result.mFuture00 = reader.ReadByte();
                result.mFuture01 = reader.ReadByte();
                result.mFuture02 = reader.ReadByte();
                return result;
            }
        }

        public static class CreateForClient
        {
            /// <summary>
            /// The capability byte is cast straight from caps, so any version meant for GetVersion
            /// has to travel in the low three bits of caps.
            /// </summary>
            public static ClientCapabilitiesMessage Create(
                BasicClientCapabilities caps,
                ZipOptions zipOptions)
            {
                ClientCapabilitiesMessage result = new ClientCapabilitiesMessage();
                result.mZeroes = 0;
                result.mBasicClientCapabilities = (byte)caps;
                result.mZipOptions = (byte)zipOptions;
                result.mFuture00 = 0;
                result.mFuture01 = 0;
                result.mFuture02 = 0;
                return result;
            }
        }
    }
}
