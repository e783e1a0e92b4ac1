/*
 * Creates API keys as the upper-case hex form of a SHA-256 hash over 256 random bytes, so every
 * key is 64 characters long. Generation repeats until the key is unused in both the user and the
 * connection key stores.
 */
using System.Text;
using System.Security.Cryptography;
using System.Linq;

using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    internal static class GenerateApiKey
    {
        internal static string Generate(ApiKeyStorage storage)
        {
            string result;
            byte[] data = new byte[256];

            // The byte buffer is reused across retries and overwritten on each pass.
            do
            {
                result = GenerateNewApiKey(mRandom, data);
            }
            while (storage.User.Exists(result) || storage.Conn.Exists(result));

            return result;
        }

        static string GenerateNewApiKey(
            RandomNumberGenerator random, byte[] data)
        {
            byte[] hashValue = null;
            random.GetBytes(data);

            using (SHA256 sha256 = SHA256.Create())
            {
                hashValue = sha256.ComputeHash(data);
            }

            StringBuilder sb = new StringBuilder();

            hashValue.ToList().ForEach(
                delegate (byte b)
                {
                    // X2 pads each byte to two hex digits; e.g. 10 becomes "0A".
                    sb.AppendFormat("{0:X2}", b);
                });

            return sb.ToString();
        }

        static readonly RandomNumberGenerator mRandom =
            RandomNumberGenerator.Create();
    }
}
