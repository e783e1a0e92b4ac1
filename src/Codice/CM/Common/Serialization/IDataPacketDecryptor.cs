/*
 * Decrypts a packet into a buffer the caller supplies, reading it either from a BinaryReader or
 * from a byte array, and declares get and release methods for such buffers.
 */
using System.IO;

namespace Codice.CM.Common.Serialization
{
    public interface IDataPacketDecryptor
    {
        int Decrypt(
            BinaryReader reader,
            int size,
            EnumCompressionType encryption,
            byte[] decryptedDataBuffer);

        int Decrypt(
            byte[] data,
            int dataLen,
            EnumCompressionType encryption,
            byte[] decryptedDataBuffer);

        byte[] GetDecryptionBuffer(int size);

        void ReleaseDecryptionBuffer(byte[] buffer);
    }
}
