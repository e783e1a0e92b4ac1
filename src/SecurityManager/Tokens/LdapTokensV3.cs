/*
 * Creates and checks HMAC-SHA1 tokens that bind a user name to a server secret. LdapTokensV3
 * writes a 13-byte header into a pooled buffer: 4 fixed bytes, a version byte and an 8-byte expiry
 * in Unix seconds. It appends the user name's UTF-16 bytes and signs the whole buffer. It then
 * overwrites the name bytes with the 20-byte signature and Base64-encodes header plus signature.
 * Version 3 also appends "renew:" and the password. Validate reads back version and expiry,
 * re-signs with the claimed user name and compares in constant time. LdapTokensV1 signs only the
 * user name, with no header or expiry.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace SecurityManager.Tokens
{
    /// <summary>
    /// Provides methods to sign and validate Ldap v3 tokens with expiration and renew.
    /// A validator with correct secret key instance is needed to verify the validity of the token.
    /// 
    /// The binary format of the token is:
    ///  MAGIC_NUMBER [4 bytes] + VERSION [byte] + 
    ///  EXPIRATION [8 bytes as unix timestamp long] + SIGNATURE [rest]
    /// SIGNATURE is a HMAC SHA1 of (MAGIC_NUMBER + VERSION + EXPIRATION + USERNAME) (utf16 encoding)
    /// 
    /// Token_3 (valid for some time) =
    ///   Base64(MAGIC_NUMBER + 3 (version) + EXPIRATION + SIGNATURE) +
    ///   +
    ///   Delimiter Token_separation and an alternative token (renew token)
    /// Currently, the delimiter is fixed as a string of "renew:"
    ///
    /// Renew token is a password string.
    /// It will be used to validate client again in case the token is expired.
    /// </summary>
    public class LdapTokensV3
    {
        public enum ValidationResult
        {
            Ok,
            WrongVersion,
            Expired,
            InvalidSignature,
        }

        private const string RENEW_MARK = "renew:";
        private const string TOKEN_PREFIX = "TOKEN";
        /// <summary>
        /// 4 fixed bytes + 1 version byte + 8 expiry bytes = 13.
        /// </summary>
        private const int HEADER_SIZE = 13;
        private const byte VERSION2 = 2;
        private const byte VERSION3 = 3;

        private readonly byte[] mSecretKey;
        private readonly TimeSpan mExpiration;

        public LdapTokensV3(string secretKey, TimeSpan expiration)
        {
            // The secret arrives Base64-encoded. An invalid string makes FromBase64String throw,
            // so construction fails.
            mSecretKey = Convert.FromBase64String(secretKey);
            mExpiration = expiration;
        }

        public SEID Create(string user, string password, DateTimeOffset utcNow)
        {
            // The buffer must first hold the header plus the UTF-16 name (2 bytes per char) for
            // signing, then the header plus the 20-byte signature. It is sized to the larger of
            // the two: a 4-char name needs max(21, 33) = 33 bytes, and a 20-char name needs
            // max(53, 33) = 53.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBuffer(Math.Max(HEADER_SIZE + user.Length * 2, 20 + HEADER_SIZE), 100); // 20 for SHA1 expected size
            try
            {
                // The expiry is fixed at creation as now plus the configured lifetime, truncated
                // to whole seconds.
                long expirationUnixTimeSecond = utcNow.Add(mExpiration).ToUnixTimeSeconds();
                byte[] signature = Sign(mSecretKey, buffer, VERSION3, expirationUnixTimeSecond, user);
                // The signature overwrites the name bytes after the header. The name is therefore
                // not in the token, and Validate takes it from SEID.Data.
                Array.Copy(signature, 0, buffer, HEADER_SIZE, signature.Length);
                StringBuilder passwordWithRenewToken = new StringBuilder();
                passwordWithRenewToken.Append(
                    Convert.ToBase64String(buffer, 0, HEADER_SIZE + signature.Length));
                // TrySplit relies on this marker to separate the signed token from the renew
                // password.
                passwordWithRenewToken.Append(RENEW_MARK);
                passwordWithRenewToken.Append(password);
                // The whole token string travels in the SEID's password field.
                return new SEID(user, false, passwordWithRenewToken.ToString());
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        //// NOTE: This method is kept only for testing.
        public SEID CreateTokenV2ForTesting(string user, DateTimeOffset utcNow)
        {
            // Same layout as Create, but version 2 and no renew part.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBuffer(Math.Max(HEADER_SIZE + user.Length * 2, 20 + HEADER_SIZE), 100); // 20 for SHA1 expected size
            try
            {
                long expirationUnixTimeSecond = utcNow.Add(mExpiration).ToUnixTimeSeconds();
                byte[] signature = Sign(mSecretKey, buffer, VERSION2, expirationUnixTimeSecond, user);
                Array.Copy(signature, 0, buffer, HEADER_SIZE, signature.Length);
                return new SEID(user, false, Convert.ToBase64String(buffer, 0, HEADER_SIZE + signature.Length));
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        public unsafe ValidationResult Validate(SEID seid, DateTimeOffset utcNow)
        {
            // Only the token part is decoded; the renew part is ignored here. Non-Base64 input
            // makes Convert.FromBase64String throw FormatException.
            TrySplit(seid.Password, out string token, out string renewToken);

            byte[] tokenBytes = Convert.FromBase64String(token);

            // A shorter array cannot hold the version and expiry bytes.
            if (tokenBytes.Length < HEADER_SIZE)
                return ValidationResult.InvalidSignature;

            // Byte 4 holds the version. Bytes 0-3 are not checked here.
            byte version = tokenBytes[4];
            if (version != VERSION2 && version != VERSION3)
                return ValidationResult.WrongVersion;

            // Rebuilds the long from bytes 5-12 in the same native byte order Sign wrote them, so
            // the value round-trips on the same architecture.
            long expirationUnixSeconds;
            byte* pExpiration = (byte*)&expirationUnixSeconds;
            *pExpiration = tokenBytes[5];
            *(pExpiration + 1) = tokenBytes[6];
            *(pExpiration + 2) = tokenBytes[7];
            *(pExpiration + 3) = tokenBytes[8];
            *(pExpiration + 4) = tokenBytes[9];
            *(pExpiration + 5) = tokenBytes[10];
            *(pExpiration + 6) = tokenBytes[11];
            *(pExpiration + 7) = tokenBytes[12];

            // Only times strictly after the expiry second count as expired, so a token is still
            // accepted at exactly its expiry.
            if (utcNow > DateTimeOffset.FromUnixTimeSeconds(expirationUnixSeconds))
                return ValidationResult.Expired;

            // Sized only for header plus name. Sign returns a new array, so the signature does not
            // need room here.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBuffer(HEADER_SIZE + seid.Data.Length * 2, 100);
            try
            {
                // Recomputes the HMAC from the token's own version and expiry and the claimed user
                // name. Changing any of these, or the name, gives a different signature.
                byte[] signedData = Sign(mSecretKey, buffer, version, expirationUnixSeconds, seid.Data);

                // Guards the span below, which would throw if the token were shorter than header
                // plus signature (33 bytes for SHA1).
                if (tokenBytes.Length < HEADER_SIZE + signedData.Length)
                    return ValidationResult.InvalidSignature;

                // FixedTimeEquals takes the same time wherever the bytes differ.
                if (!CryptographicOperations.FixedTimeEquals(
                        signedData,
                        new ReadOnlySpan<byte>(tokenBytes, HEADER_SIZE, signedData.Length)))
                    return ValidationResult.InvalidSignature;

                return ValidationResult.Ok;
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// Returns true only for version-3 tokens. renewToken comes from the split even when false
        /// is returned, and is empty when there is no marker.
        /// </summary>
        public bool TryGetVersion3RenewToken(string password, out string renewToken)
        {
            TrySplit(password, out string token, out renewToken);

            byte[] tokenBytes = Convert.FromBase64String(token);

            if (tokenBytes.Length < HEADER_SIZE)
                return false;

            byte version = tokenBytes[4];
            if (version != VERSION3)
                return false;

            return true;
        }

        /// <summary>
        /// Only a prefix test on the raw password string; nothing is decoded or verified.
        /// </summary>
        public bool IsToken(string password)
        {
            return password.StartsWith(TOKEN_PREFIX);
        }

        static void TrySplit(string password,
            out string token, out string renewToken)
        {
            // Without the marker the whole string is the token.
            if (password.IndexOf(RENEW_MARK) < 0)
            {
                token = password;
                renewToken = string.Empty;
                return;
            }

            // The token is the text before the first marker. The renew token is the text after it,
            // up to any second marker.
            string[] splitted = password.Split(new string[] { RENEW_MARK },
                StringSplitOptions.None);
            token = splitted[0];
            renewToken = splitted[1];
        }

        /// <summary>
        /// Fills buffer[0..12] with the header and writes the name from index 13. It hashes exactly
        /// 13 + 2 × name length bytes and returns a new 20-byte array. Callers rely on the header
        /// bytes staying in the buffer.
        /// </summary>
        static unsafe byte[] Sign(byte[] secretKey, byte[] buffer, byte version, long expirationUnixTimeSeconds, string user)
        {
            buffer[0] = 0x4c; // 'L'
            buffer[1] = 226;
            buffer[2] = 132;
            buffer[3] = 52; // '4' - this is a magic number to identify ldap tokens
            buffer[4] = version;
            // Copies the expiry in native memory order, which is little-endian on x86/x64.
            // Validate reads it back the same way.
            byte* pExpiration = (byte*)&expirationUnixTimeSeconds;
            buffer[5] = *pExpiration;
            buffer[6] = *(pExpiration + 1);
            buffer[7] = *(pExpiration + 2);
            buffer[8] = *(pExpiration + 3);
            buffer[9] = *(pExpiration + 4);
            buffer[10] = *(pExpiration + 5);
            buffer[11] = *(pExpiration + 6);
            buffer[12] = *(pExpiration + 7);
            FastGetBytes2(user, buffer, HEADER_SIZE);
            using (HMACSHA1 sha1 = new HMACSHA1(secretKey))
            {
                return sha1.ComputeHash(buffer, 0, HEADER_SIZE + user.Length * 2);
            }
        }

        /// <summary>
        /// Copies the string's raw UTF-16 code units, 2 bytes per char, starting at resultStart.
        /// </summary>
        static unsafe void FastGetBytes2(string str, byte[] result, int resultStart)
        {
            fixed (char* pStr = str)
            {
                IntPtr intPtr = new IntPtr(pStr);
                Marshal.Copy(intPtr, result, resultStart, str.Length * sizeof(char));
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }

    /// <summary>
    /// Provides methods to sign and validate ldap tokens.
    /// </summary>
    public class LdapTokensV1
    {
        private byte[] mSecretKey;

        /// <summary>
        /// Produces 64 random bytes from the cryptographic RNG as an 88-character Base64 string.
        /// Both token constructors accept it.
        /// </summary>
        public static string CreateSecretKey()
        {
            byte[] keyBytes = new byte[64]; //Key will have 512 bits of entropy
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(keyBytes);
            return Convert.ToBase64String(keyBytes);
        }

        public LdapTokensV1(string secretKey)
        {
            mSecretKey = Convert.FromBase64String(secretKey);
        }

        /// <summary>
        /// The token is just Base64 of HMAC-SHA1 over the name's UTF-16 bytes. It has no version or
        /// expiry and stays valid for as long as the key is unchanged.
        /// </summary>
        public SEID CreateToken(string user)
        {
            string signature = Convert.ToBase64String(Sign(user));
            return new SEID(user, false, signature);
        }

        public bool IsValid(SEID seid)
        {
            return Verify(seid.Data, seid.Password);
        }

        byte[] Sign(string stringToSign)
        {
            byte[] bytesToSign = FastGetBytes(stringToSign);

            using (HMACSHA1 sha1 = new HMACSHA1(mSecretKey))
            {
                return sha1.ComputeHash(bytesToSign);
            }
        }

        /// <summary>
        /// Malformed Base64 or a length mismatch returns false instead of throwing. Matching
        /// lengths go to a constant-time compare.
        /// </summary>
        bool Verify(string stringToCheck, string hash)
        {
            byte[] hashBytes = TryConvert(hash);
            if (hashBytes == null)
                return false;

            byte[] signedstring = Sign(stringToCheck);

            if (signedstring.Length != hashBytes.Length)
                return false;

            return CryptographicOperations.FixedTimeEquals(signedstring, hashBytes);
        }

        /// <summary>
        /// Same raw UTF-16 layout as the V3 signer: "ab" gives 4 bytes.
        /// </summary>
        static unsafe byte[] FastGetBytes(string bytes)
        {
            byte[] result = new byte[bytes.Length*2];

            fixed (char* p = bytes)
            {
                IntPtr intPtr = new IntPtr(p);
                Marshal.Copy(intPtr, result, 0, result.Length);
            }
            return result;
        }

        /// <summary>
        /// Logs the error and returns null, so Verify turns a malformed password into false.
        /// </summary>
        static byte[] TryConvert(string hash)
        {
            try
            {
                return Convert.FromBase64String(hash);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Error trying to convert hash to bytes. It is not a base64 string. {0}",
                    ex.Message);
                return null;
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }
}
