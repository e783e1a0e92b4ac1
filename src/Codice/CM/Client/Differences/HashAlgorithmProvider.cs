/*
 * Picks the hash GenericFile uses to compare contents: MD5 by default, SHA-1 after
 * SetFIPSCompliant.
 */
using System.Security.Cryptography;

namespace Codice.CM.Client.Differences
{
    public static class HashAlgorithmProvider
    {
        public static void SetFIPSCompliant()
        {
            mbIsFIPSCompliant = true;
        }

        public static HashAlgorithm GetHashAlgorithm()
        {
            if (mbIsFIPSCompliant)
                return new SHA1CryptoServiceProvider();

            return new MD5CryptoServiceProvider();
        }

        /// <summary>
        /// Static and process-wide; once set it cannot be cleared.
        /// </summary>
        private static bool mbIsFIPSCompliant = false;
    }
}
