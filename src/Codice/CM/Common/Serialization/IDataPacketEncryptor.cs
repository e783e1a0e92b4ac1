/*
 * Encrypts a byte array either into a buffer or straight into a PlasticBinaryWriter, reports its
 * EncryptionType, and declares get and release methods for encryption buffers.
 */
namespace Codice.CM.Common.Serialization
{
    public interface IDataPacketEncryptor
    {
        EnumCompressionType EncryptionType { get; }

        int Encrypt(
            byte[] data,
            int dataSize,
            byte[] encryptionBuffer);

        void Encrypt(
            byte[] data,
            int dataSize,
            PlasticBinaryWriter writer);

        byte[] GetEncryptionBuffer(int dataSize);

        void ReleaseEncryptionBuffer(byte[] buffer);
    }
}
