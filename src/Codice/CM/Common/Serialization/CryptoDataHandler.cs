/*
 * Re-encodes data-packet payloads between encryption settings: data can be decrypted with one
 * party and re-encrypted with another, or passed through as it is. Encryption is flagged by bits
 * of the compression short that lie inside SHORT_ENCRYPTION_MASK. GetCompression rewrites those
 * bits so they describe the bytes actually written. WriteCypheredData writes to a
 * PlasticBinaryWriter, and ReadCypheredData reads from a BinaryReader into a
 * PacketFileReader.FileData. Scratch buffers come from the decryptor when there is one and from
 * the encryptor otherwise, and are given back to the same side. DataPacket.SetCryptoInfo only
 * creates a handler when at least one of the two is set.
 */
using System;
using System.IO;

using Codice.Utils.Buffers;

namespace Codice.CM.Common.Serialization
{
    internal class CryptoDataHandler
    {
        internal CryptoDataHandler(
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor)
        {
            mDecryptor = decryptor;
            mEncryptor = encryptor;
        }

        /// <summary>
        /// True when any bit of SHORT_ENCRYPTION_MASK is set in the compression value.
        /// </summary>
        internal static bool IsEncrypted(short compression)
        {
            return (compression & SHORT_ENCRYPTION_MASK) != 0;
        }

        /// <summary>
        /// Encryption bits are cleared only when a decryptor exists, because only then is the data
        /// written in decrypted form. The encryptor's type is then ORed in. For example, with a
        /// decryptor and no encryptor, an encrypted value comes back with its encryption bits
        /// cleared and its other bits intact.
        /// </summary>
        internal short GetCompression(short compression)
        {
            EnumCompressionType shortCompression = (EnumCompressionType)compression;

            if (mDecryptor != null)
                shortCompression = RemoveEncryption(shortCompression);

            if (mEncryptor != null)
                shortCompression = shortCompression | mEncryptor.EncryptionType;

            return (short)shortCompression;
        }

        internal void WriteCypheredData(
            long objId, byte[] data, int dataLen,
            short compression,
            PlasticBinaryWriter writer)
        {
            // Data that is not encrypted skips decryption and goes straight to the
            // encrypt-or-plain write.
            if (!IsEncrypted(compression))
            {
                WriteEncryptedData(
                    data, dataLen, writer);
                return;
            }

            // The decrypted copy lives in a scratch buffer that is released in finally, even if
            // decryption or the write throws.
            byte[] decryptedData = GetCryptoBuffer(dataLen);

            try
            {
                int decryptedLen = DecryptData(
                    objId, compression, data, dataLen, decryptedData);

                WriteEncryptedData(
                    decryptedData, decryptedLen, writer);
            }
            finally
            {
                ReleaseCryptoBuffer(decryptedData);
            }
        }

        /// <summary>
        /// Reads size bytes, decrypting them if the compression value says so, re-encrypts them
        /// when an encryptor is set, and copies the result into result.Data. The returned length
        /// can differ from size.
        /// </summary>
        internal int ReadCypheredData(
            ref PacketFileReader.FileData result,
            BinaryReader reader,
            int size,
            bool bAllocateBuffer)
        {
            byte[] decryptedData = GetCryptoBuffer(size);

            try
            {
                size = ReadDecryptedData(
                    result.objId, result.compression,
                    reader, size, decryptedData);

                return WriteEncryptedData(
                    decryptedData, size, bAllocateBuffer, ref result);
            }
            finally
            {
                ReleaseCryptoBuffer(decryptedData);
            }
        }

        int DecryptData(
            long objId, short compression, byte[] data, int dataLen,
            byte[] decryptedDataBuffer)
        {
            // Encrypted input with no decryptor is an error identified by the object id.
            if (mDecryptor == null)
                throw new CmException("CANNOT_DECRYPT_DATA", objId);

            EnumCompressionType cryptoType = GetEncryption(compression);

            int decryptedLen = mDecryptor.Decrypt(
                data,
                dataLen,
                cryptoType,
                decryptedDataBuffer);

            return decryptedLen;
        }

        /// <summary>
        /// With an encryptor, the encryptor writes the output itself. Otherwise the bytes are
        /// written with an int32 length prefix, the same layout DataPacketWriter uses when there is
        /// no crypto handler.
        /// </summary>
        void WriteEncryptedData(
            byte[] data, int size,
            PlasticBinaryWriter writer)
        {
            if (mEncryptor != null)
            {
                mEncryptor.Encrypt(data, size, writer);
                return;
            }

            writer.WriteInt32(size);
            writer.WriteBytes(data, 0, size);
        }

        int WriteEncryptedData(
            byte[] data, int size, bool bAllocateBuffer,
            ref PacketFileReader.FileData result)
        {
            if (mEncryptor == null)
                return WriteData(data, size, bAllocateBuffer, ref result);

            // Ciphertext goes into a separate encryptor buffer released here. The decrypted
            // scratch buffer belongs to the caller, which releases it.
            byte[] encryptionBuffer = mEncryptor.GetEncryptionBuffer(size);

            try
            {
                size = mEncryptor.Encrypt(data, size, encryptionBuffer);

                return WriteData(encryptionBuffer, size, bAllocateBuffer, ref result);
            }
            finally
            {
                mEncryptor.ReleaseEncryptionBuffer(encryptionBuffer);
            }
        }

        int WriteData(
            byte[] data, int size, bool bAllocateBuffer,
            ref PacketFileReader.FileData result)
        {
            // When bAllocateBuffer is false, result.Data must already hold at least size bytes.
            if (bAllocateBuffer)
                result.Data = new byte[size];

            System.Buffer.BlockCopy(data, 0, result.Data, 0, size);

            return size;
        }

        /// <summary>
        /// The buffer goes back to the side GetCryptoBuffer took it from, with the same precedence:
        /// the decryptor first.
        /// </summary>
        void ReleaseCryptoBuffer(byte[] buffer)
        {
            if (mDecryptor != null)
            {
                mDecryptor.ReleaseDecryptionBuffer(buffer);
                return;
            }

            mEncryptor.ReleaseEncryptionBuffer(buffer);
        }

        byte[] GetCryptoBuffer(int size)
        {
            if (mDecryptor == null)
                return mEncryptor.GetEncryptionBuffer(size);

            return mDecryptor.GetDecryptionBuffer(size);
        }

        int ReadDecryptedData(
            long objId, short compression, BinaryReader reader, int size,
            byte[] decryptedDataBuffer)
        {
            EnumCompressionType cryptoType = GetEncryption(compression);

            // Unencrypted data is read straight into the buffer, and the count the reader reports
            // becomes the new size.
            if (cryptoType == EnumCompressionType.None)
                return reader.Read(decryptedDataBuffer, 0, size);

            if (mDecryptor == null)
                throw new CmException("CANNOT_DECRYPT_DATA", objId);

            return mDecryptor.Decrypt(
                reader, size, cryptoType, decryptedDataBuffer);
        }

        EnumCompressionType RemoveEncryption(
            EnumCompressionType compression)
        {
            return compression & ~ENCRYPTION_MASK;
        }

        EnumCompressionType GetEncryption(short compression)
        {
            return (EnumCompressionType)(compression & SHORT_ENCRYPTION_MASK);
        }

        const EnumCompressionType ENCRYPTION_MASK =
            EnumCompressionType.Aes128 |
            EnumCompressionType.Aes192 |
            EnumCompressionType.Aes256;

        const short SHORT_ENCRYPTION_MASK = 3584;

        IDataPacketDecryptor mDecryptor;
        IDataPacketEncryptor mEncryptor;
    }
}
