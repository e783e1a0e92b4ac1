using System;
using System.Security.Cryptography;
using System.Text;

namespace Codice.Utils
{
    /// <summary>
    /// Passwords kept in config files: a reversible cipher (GetCipherPassword /
    /// GetClearPassword), the same marked with ENCRYPTED_PREFIX so that readers can tell it from
    /// a plain value (GetEncryptedPassword / GetDecryptedPassword), and the one-way hash of the
    /// users file. Also the hash algorithm of data hashes: MD5, or SHA1 in FIPS mode.
    /// </summary>
    public static class CryptoServices
    {
        public enum EncryptionMode
        {
            TripleDES
        }

        /// <summary>
        /// Base64 of the AES cipher of the UTF-8 text; null stays null.
        /// </summary>
        public static string GetCipherPassword(string password)
        {
            if (password == null)
                return null;

            using (Aes aes = BuildCipher())
            {
                byte[] clear = Encoding.UTF8.GetBytes(password);
                return Convert.ToBase64String(
                    aes.EncryptCbc(clear, aes.IV, PaddingMode.PKCS7));
            }
        }

        /// <summary>
        /// Reverses GetCipherPassword. Throws FormatException or CryptographicException when the
        /// text was not made by it.
        /// </summary>
        public static string GetClearPassword(string cipherPassword)
        {
            if (cipherPassword == null)
                return null;

            using (Aes aes = BuildCipher())
            {
                byte[] cipher = Convert.FromBase64String(cipherPassword);
                return Encoding.UTF8.GetString(
                    aes.DecryptCbc(cipher, aes.IV, PaddingMode.PKCS7));
            }
        }

        /// <summary>
        /// The cipher with the prefix that marks an encrypted value in a config file.
        /// </summary>
        public static string GetEncryptedPassword(string password)
        {
            if (password == null)
                return null;

            return ENCRYPTED_PREFIX + GetCipherPassword(password);
        }

        /// <summary>
        /// A value with the prefix is deciphered; one without it is a plain password and is
        /// returned as it is. A marked value that cannot be deciphered gives null.
        /// </summary>
        public static string GetDecryptedPassword(string password)
        {
            if (password == null || !password.StartsWith(ENCRYPTED_PREFIX))
                return password;

            try
            {
                return GetClearPassword(password.Substring(ENCRYPTED_PREFIX.Length));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The encrypted password written in a connection string (from the prefix up to the
        /// next ';' or quote, or the end), or string.Empty when it holds none.
        /// </summary>
        public static string GetEncryptedPasswordString(string connectionString)
        {
            if (connectionString == null)
                return string.Empty;

            int start = connectionString.IndexOf(ENCRYPTED_PREFIX, StringComparison.Ordinal);
            if (start < 0)
                return string.Empty;

            int end = connectionString.IndexOfAny(
                new char[] { ';', '"', '\'' }, start + ENCRYPTED_PREFIX.Length);
            if (end < 0)
                end = connectionString.Length;

            return connectionString.Substring(start, end - start);
        }

        /// <summary>
        /// Base64 of the hash of the UTF-8 password, with the algorithm of GetHashAlgorithm. The
        /// same password always gives the same text, which is what the users file stores.
        /// </summary>
        public static string GetOneWayCipherPassword(string password, bool bIsFIPSCompliant)
        {
            if (password == null)
                return null;

            using (HashAlgorithm hash = GetHashAlgorithm(bIsFIPSCompliant))
            {
                return Convert.ToBase64String(
                    hash.ComputeHash(Encoding.UTF8.GetBytes(password)));
            }
        }

        /// <summary>
        /// SHA1 in FIPS mode, MD5 otherwise; hashes made in the two modes never match.
        /// </summary>
        public static HashAlgorithm GetHashAlgorithm(bool bIsFIPSCompliant)
        {
            if (bIsFIPSCompliant)
                return SHA1.Create();

            return MD5.Create();
        }

        /// <summary>
        /// Base64 of the text ciphered with a key derived from the given one (its MD5, a
        /// two-key TripleDES key), in ECB mode with PKCS7 padding.
        /// </summary>
        public static string Encrypt(string text, string key, EncryptionMode mode)
        {
            using (TripleDES tripleDes = TripleDES.Create())
            using (MD5 md5 = MD5.Create())
            {
                tripleDes.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                return Convert.ToBase64String(tripleDes.EncryptEcb(
                    Encoding.UTF8.GetBytes(text), PaddingMode.PKCS7));
            }
        }

        static Aes BuildCipher()
        {
            Aes result = Aes.Create();
            result.Key = CIPHER_KEY;
            result.IV = CIPHER_IV;
            return result;
        }

        const string ENCRYPTED_PREFIX = "|SoC|";

        static readonly byte[] CIPHER_KEY = new byte[] {
            0x3a, 0x91, 0x5c, 0x07, 0xe4, 0x28, 0xbd, 0x66,
            0x12, 0xf0, 0x8e, 0x43, 0x7b, 0xc9, 0x25, 0xd8,
            0x54, 0x0f, 0xa7, 0x39, 0xe2, 0x6d, 0x81, 0xbc,
            0x17, 0x4e, 0xf5, 0x92, 0x2b, 0x60, 0xda, 0x0c };

        static readonly byte[] CIPHER_IV = new byte[] {
            0x6e, 0x1d, 0xb3, 0x48, 0x05, 0xf9, 0x72, 0xa4,
            0xc1, 0x3f, 0x88, 0x5a, 0xe7, 0x20, 0x9b, 0x46 };
    }
}
