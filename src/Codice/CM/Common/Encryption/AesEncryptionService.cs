/*
 * Encrypts and decrypts data packets with AES in CBC mode, using a key derived from a password by
 * Rfc2898DeriveBytes (PBKDF2). Each encrypted packet is a 16-byte salt, then a 16-byte IV, then
 * the ciphertext. The salt and key are made once per instance and reused, while every call
 * generates a new IV. Decryption reads the salt back from the packet and derives the key from it,
 * and it caches up to ten salt-key pairs so repeated salts skip the costly derivation. Working
 * buffers come from the shared FlexibleBufferPool and are returned in finally blocks.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Codice.CM.Common.Serialization;
using Codice.Utils.Buffers;

namespace Codice.CM.Common.Encryption
{
    public class AesEncryptionService : IDataPacketEncryptor, IDataPacketDecryptor
    {
        public const string ENCRYPTION_EXCEPTION_MESSAGE =
            "Data cannot be decrypted, please ensure your encryption key password is correct.";

        const int MB = 1024 * 1024;

        const int SALT_SIZE = 16;
        const int BLOCK_SIZE = 128;
        const int IV_SIZE = 16;

        const CipherMode MODE = CipherMode.CBC;

        /// <summary>
        /// The buffer is sized with CalculateEncryptedSize so it fits the salt, the IV and the
        /// padded ciphertext of dataSize plain bytes.
        /// </summary>
        public byte[] GetEncryptionBuffer(int dataSize)
        {
            return FlexibleBufferPool.Shared.
                TakeBufferUsingConfiguredWaitTime(CalculateEncryptedSize(dataSize));
        }

        public void ReleaseEncryptionBuffer(byte[] buffer)
        {
            FlexibleBufferPool.Shared.ReturnBuffer(buffer);
        }

        /// <summary>
        /// Here size is the whole encrypted packet with salt and IV included, so the buffer is 32
        /// bytes larger than the ciphertext it will hold.
        /// </summary>
        public byte[] GetDecryptionBuffer(int size)
        {
            return FlexibleBufferPool.Shared.
                TakeBufferUsingConfiguredWaitTime(size);
        }

        public void ReleaseDecryptionBuffer(byte[] buffer)
        {
            FlexibleBufferPool.Shared.ReturnBuffer(buffer);
        }

        /// <summary>
        /// Nothing is derived here: the salt and key are built lazily on the first Encrypt. Any
        /// encryption type other than Aes128, Aes192 or Aes256 makes that first Encrypt throw
        /// NotSupportedException.
        /// </summary>
        public AesEncryptionService(string password, EnumCompressionType encryption)
        {
            mPassword = password;
            mEncryptionType = encryption;
        }

        public EnumCompressionType EncryptionType
        {
            get { return mEncryptionType; }
        }

        public object PasswordForTestingOnly
        {
            get { return mPassword; }
        }

        //".Net overhead of encrypting with AES, from 2010.". We think is from this same site
        //http://www.codeproject.com/Articles/4441/Symmetric-Encryption-Overhead-compared-to-bare-Na
        //"The baseline for these tests are about 48 bytes of memory allocated (the salt + IV).
        //Anecdotally it is seen at higher sizes (> 20KB) that this buffer expands in predictable
        //increments of 8192 bytes (2^13). There seems to be off-8192-buffer size effects that
        //double the memory allocation when the encrypted data is not a multiple of 8192 bytes,
        //though, as the next micro-test will show, this is only the case for large buffers."
        //So to know the max size of the packet encrypted + compressed we allocate 48 bytes
        //more. 16 bytes for the salt, 16 bytes for the iv, an extra 16 bytes to be
        //in a safe zone. Today with BLOCK_SIZE = 128 the memory allocation overhead is
        //16+16+16 = 48 but keeping it as a constant let us grow easily.
        public static int CalculateEncryptedSize(int dataSize)
        {
            // Worked numbers: CBC with the default PKCS7 padding always adds 1 to 16 bytes. So 100
            // plain bytes become 112 of ciphertext and 144 in all, within the 148 returned. 32
            // plain bytes gain a full padding block, giving 16 + 16 + 48 = 80, exactly the value
            // returned.
            return (SALT_SIZE + IV_SIZE + 16) + dataSize;
        }

        /// <summary>
        /// Writes an Int32 length prefix, then that many packet bytes (salt, IV, ciphertext), to
        /// writer. The pooled buffer is released even if writing fails.
        /// </summary>
        public void Encrypt(
            byte[] data,
            int size,
            PlasticBinaryWriter writer)
        {
            byte[] buffer = GetEncryptionBuffer(size);

            try
            {
                size = Encrypt(data, size, buffer);

                writer.WriteInt32(size);
                writer.WriteBytes(buffer, 0, size);
            }
            finally
            {
                ReleaseEncryptionBuffer(buffer);
            }
        }
        
        //In case of encryption with compression, we need to encrypt/compress byte-by-byte.
        //As encryption process need to first know the size to encrypt, we cannot just
        //compress and encrypt at the same time. Data must be first compressed and later
        //encrypted.
        public int Encrypt(byte[] data, int dataSize, byte[] encryptedDataBuffer)
        {
            // Each call gets a fresh algorithm object with the cached per-instance key and a new
            // random IV, so two packets with equal data encrypt to different bytes.
            using (SymmetricAlgorithm aesAlg = BuildAesAlgorithm(mEncryptionType))
            {
                aesAlg.Key = GetEncryptionKey();
                aesAlg.GenerateIV();

                return Encrypt(aesAlg, data, dataSize, encryptedDataBuffer);
            }
        }

        /// <summary>
        /// Salt and IV are written in the clear at the start of encryptedDataBuffer, and the
        /// ciphertext follows through the CryptoStream. The returned position is the total packet
        /// length.
        /// </summary>
        int Encrypt(
            SymmetricAlgorithm aes,
            byte[] data,
            int dataSize,
            byte[] encryptedDataBuffer)
        {
            byte[] salt = GetEncryptionSalt();

            // A MemoryStream over a caller's buffer cannot grow, so a buffer smaller than
            // CalculateEncryptedSize makes the write throw.
            using (MemoryStream writer = new MemoryStream(encryptedDataBuffer))
            {
                writer.Write(salt, 0, salt.Length);
                writer.Write(aes.IV, 0, aes.IV.Length);

                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                using (CryptoStream cryptoWriter = new CryptoStream(
                    writer,
                    encryptor,
                    CryptoStreamMode.Write))
                {
                    cryptoWriter.Write(data, 0, dataSize);
                    // FlushFinalBlock pads and emits the last block. Position must be read after
                    // it, or the final block would be left out of the count.
                    cryptoWriter.FlushFinalBlock();

                    return (int)writer.Position;
                }
            }
        }

        /// <summary>
        /// Treats data as one packet that starts at offset 0 and is dataLen bytes long.
        /// </summary>
        public int Decrypt(
            byte[] data,
            int dataLen,
            EnumCompressionType encryption,
            byte[] decryptedDataBuffer)
        {
            using (MemoryStream reader = new MemoryStream(data))
            {
                return Decrypt(
                    reader,
                    dataLen,
                    encryption,
                    decryptedDataBuffer);
            }
        }

        /// <summary>
        /// Reads the packet from the reader's underlying stream at its current position. size is
        /// the packet length, not the plaintext length.
        /// </summary>
        public int Decrypt(
            BinaryReader reader,
            int size,
            EnumCompressionType encryption,
            byte[] decryptedDataBuffer)
        {
            return Decrypt(
                reader.BaseStream,
                size,
                encryption,
                decryptedDataBuffer);
        }

        int Decrypt(
            Stream reader,
            int size,
            EnumCompressionType encryption,
            byte[] decryptedDataBuffer)
        {
            byte[] encryptedDataBuffer = GetDecryptionBuffer(size);
            try
            {
                // The key size comes from the encryption argument, not from this instance's type,
                // so it must match the type the packet was written with. ReadEncryptionInfo then
                // derives a key of that size.
                using (SymmetricAlgorithm aesAlg = BuildAesAlgorithm(encryption))
                {
                    int encryptedDataBufferSize = ReadEncryptionInfo(
                        reader,
                        size,
                        aesAlg,
                        encryptedDataBuffer);

                    return Decrypt(
                        aesAlg,
                        encryptedDataBuffer,
                        encryptedDataBufferSize,
                        decryptedDataBuffer);
                }
            }
            finally
            {
                ReleaseDecryptionBuffer(encryptedDataBuffer);
            }
        }

        int Decrypt(
            SymmetricAlgorithm aesAlg,
            byte[] encryptedDataBuffer,
            int encryptedDataSize,
            byte[] decryptedDataBuffer)
        {
            // Decrypts into decryptedDataBuffer. The result is the number of plain bytes written,
            // which is the ciphertext length minus the padding.
            using (MemoryStream writer = new MemoryStream(decryptedDataBuffer))
            using (ICryptoTransform decryptor = aesAlg.CreateDecryptor())
            using (CryptoStream cryptoWriter = new CryptoStream(
                writer,
                decryptor,
                CryptoStreamMode.Write))
            {
                cryptoWriter.Write(encryptedDataBuffer, 0, encryptedDataSize);

                try
                {
                    // With a wrong key, the padding check on the final block fails and throws
                    // CryptographicException. That exception becomes the generic message below,
                    // with the original kept as the inner exception.
                    cryptoWriter.FlushFinalBlock();
                }
                catch (CryptographicException pe)
                {
                    try
                    {
                        cryptoWriter.Clear();
                    }
                    catch (CryptographicException)
                    {
                        //already got an internal error, no need to send a new one
                    }
                    throw new Exception(ENCRYPTION_EXCEPTION_MESSAGE, pe);
                }

                return (int)writer.Position;
            }
        }

        int ReadEncryptionInfo(
            Stream reader,
            int size,
            SymmetricAlgorithm aesAlg,
            byte[] encryptedDataBuffer)
        {
            // Example: an 80-byte packet leaves 80 - 16 - 16 = 48 bytes of ciphertext after the
            // salt and IV.
            int encryptedDataBufferSize = size - SALT_SIZE - IV_SIZE;
            
            byte[] salt = new byte[SALT_SIZE];
            ReadFully(reader, salt, salt.Length);

            byte[] iv = new byte[IV_SIZE];
            ReadFully(reader, iv, iv.Length);

            // BuildAesAlgorithm set KeySize before this point, so GenerateKey returns 16, 24 or 32
            // bytes, matching the length the algorithm expects for Key.
            aesAlg.Key = GetDecryptionKey(aesAlg.KeySize, salt);
            aesAlg.IV = iv;

            // Returns the number of bytes read, which falls short of the requested count only
            // when the stream ends early.
            return ReadFully(
                reader,
                encryptedDataBuffer,
                encryptedDataBufferSize);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for. The loop continues until count bytes
        /// are read or Read returns 0 at the end of the stream.
        /// </summary>
        static int ReadFully(Stream reader, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = reader.Read(buffer, read, count - read);
                if (n == 0)
                    break;
                read += n;
            }
            return read;
        }

        /// <summary>
        /// A cache hit skips the PBKDF2 derivation. On a miss the new key is added, which may push
        /// out the oldest of the ten entries.
        /// </summary>
        byte[] GetDecryptionKey(int keySize, byte[] salt)
        {
            byte[] result = mDecryptionKeyCache.FindKey(salt);
            if (result != null)
                return result;
            
            result = GenerateKey(
                keySize,
                salt);

            mDecryptionKeyCache.AddKey(salt, result);
            return result;
        }

        SymmetricAlgorithm BuildAesAlgorithm(EnumCompressionType encryptionType)
        {
            // RijndaelManaged with a 128-bit block is AES. The key size set here fixes the key
            // length expected later.
            SymmetricAlgorithm algorithm = new RijndaelManaged();
            algorithm.BlockSize = BLOCK_SIZE;
            algorithm.Mode = MODE;
            algorithm.KeySize = GetKeySize(encryptionType);
            return algorithm;
        }

        /// <summary>
        /// The salt is generated once under the lock and reused for every packet this instance
        /// encrypts. GetNonZeroBytes keeps every salt byte non-zero.
        /// </summary>
        byte[] GetEncryptionSalt()
        {
            lock(mSyncLock)
            {
                if (mEncryptionSalt == null)
                {
                    RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
                    mEncryptionSalt = new byte[SALT_SIZE];
                    rng.GetNonZeroBytes(mEncryptionSalt);
                }

                return mEncryptionSalt;
            }
        }

        int GetKeySize(EnumCompressionType encryptionType)
        {
            switch (encryptionType)
            {
                case EnumCompressionType.Aes128:
                    // Aes128 returns BLOCK_SIZE, which is 128, so this key size follows that
                    // constant.
                    return BLOCK_SIZE;
                case EnumCompressionType.Aes192:
                    return 192;
                case EnumCompressionType.Aes256:
                    return 256;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The key is derived once from the password and salt. GetEncryptionSalt takes the same
        /// lock again, which Monitor allows on the same thread.
        /// </summary>
        byte[] GetEncryptionKey()
        {
            lock (mSyncLock)
            {
                if (mEncrytionKey == null)
                    mEncrytionKey = GenerateKey(
                        GetKeySize(mEncryptionType),
                        GetEncryptionSalt());

                return mEncrytionKey;
            }
        }

        byte[] GenerateKey(int keySize, byte[] salt)
        {
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(mPassword, salt);
            // The key size in bits divided by 8 gives bytes, so 256 gives 32.
            return key.GetBytes(keySize / 8);
        }

        /// <summary>
        /// Fixed-size ring of the ten most recently added salt-key pairs, guarded by its own lock.
        /// </summary>
        class DecryptionKeyCache
        {
            internal byte[] FindKey(byte[] salt)
            {
                lock (mSyncLock)
                {
                    if (mCache == null)
                    {
                        mCache = new KeyInfo[CACHE_SIZE];
                        return null;
                    }

                    // mCurrent is -1 until the first AddKey, which means nothing is stored yet.
                    if (mCurrent == -1)
                        return null;

                    //start on mCurrent and go backwards to check the last ones first
                    for (int i = 0; i < CACHE_SIZE; i++)
                    {
                        // Trace: after 3 adds, mCurrent is 2 and the scan visits slots 2, 1 and 0,
                        // then -1 stops it. After 12 adds, mCurrent is 11 and the scan visits 1,
                        // 0, then 9 down to 2, covering all ten slots.
                        int index = (mCurrent - i) % CACHE_SIZE;

                        //mark the cache as empty from this point backwards
                        if (index < 0)
                            break;

                        KeyInfo keyInfo = mCache[index];
                        if (IsSameSalt(keyInfo.Salt, salt))
                            return keyInfo.Key;
                    }

                    return null;
                }
            }

            internal void AddKey(byte[] salt, byte[] key)
            {
                lock (mSyncLock)
                {
                    KeyInfo newKey = new KeyInfo();
                    newKey.Salt = salt;
                    newKey.Key = key;

                    if (mCache == null)
                        mCache = new KeyInfo[CACHE_SIZE];

                    // Pre-increment then modulo overwrites the oldest slot once ten keys are
                    // stored. The eleventh key has mCurrent 10 and goes to slot 0.
                    mCache[++mCurrent % CACHE_SIZE] = newKey;
                }
            }

            /// <summary>
            /// Compares byte by byte. Arrays of different lengths never match.
            /// </summary>
            bool IsSameSalt(byte[] salt1, byte[] salt2)
            {
                if (salt1.Length != salt2.Length)
                    return false;

                for (int i = 0; i < salt1.Length; i++)
                {
                    if (salt1[i] != salt2[i])
                        return false;
                }

                return true;
            }

            class KeyInfo
            {
                internal byte[] Salt;
                internal byte[] Key;
            }

            int mCurrent = -1;
            KeyInfo[] mCache = new KeyInfo[CACHE_SIZE];
            object mSyncLock = new object();
            const int CACHE_SIZE = 10;
        }

        readonly string mPassword;
        readonly EnumCompressionType mEncryptionType;

        byte[] mEncryptionSalt;
        byte[] mEncrytionKey;

        readonly DecryptionKeyCache mDecryptionKeyCache = new DecryptionKeyCache();
        object mSyncLock = new object();
    }
}
