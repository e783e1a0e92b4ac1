/*
 * Produces an MD5 digest of a certificate's raw encoded bytes as an uppercase hex string.
 * GetCertHashString chains GetCertHash and ToHex, so any exception while hashing, including a null
 * certificate, turns into a null result instead of propagating.
 */
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.Certificates
{
    internal static class CertificateMd5HashCalculator
    {
        internal static string GetCertHashString(X509Certificate certificate)
        {
            return ToHex(GetCertHash(certificate));
        }

        internal static byte[] GetCertHash(X509Certificate certificate)
        {
            // Any exception from reading the raw data or hashing is swallowed and reported as
            // null.
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    return md5.ComputeHash(certificate.GetRawCertData());
                }
            }
            catch
            {
                return null;
            }
        }

        static string ToHex(byte[] data)
        {
            if (data == null)
                return null;

            // Two hex characters per byte, so a 16-byte MD5 digest becomes a 32-character string.
            StringBuilder sb = new StringBuilder(data.Length * 2);

            // "X2" gives uppercase, zero-padded pairs; for example the byte 0x0A becomes "0A"
            // rather than "a".
            foreach (byte b in data)
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }
    }
}
