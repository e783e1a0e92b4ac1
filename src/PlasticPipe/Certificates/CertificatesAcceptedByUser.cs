/*
 * Keeps a process-wide list of certificate identities, each an SHA hash string plus an MD5 hash
 * string, that count as accepted. The static constructor preloads fixed pairs, and the list grows
 * as the user or the validator accepts more certificates. Every read and write takes mSyncLock. A
 * certificate matches only when both hashes equal one stored pair. An SHA match with a different
 * MD5 is logged through ValidatorLogger, and the search goes on. Nothing in this class removes
 * entries, and adding doesn't check for an existing pair.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Codice.Client.Common.Threading;
using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public static class CertificatesAcceptedByUser
    {
        /// <summary>
        /// A static constructor runs before the class is first used, so the preloaded pairs are in
        /// place before any lookup.
        /// </summary>
        static CertificatesAcceptedByUser()
        {
            mAcceptedCertificates.Add(new CertificateId("E860344BF9E13C71467E9CB538739755E8ABA96A", "3154D540194732A812B4634CD7EEDABF"));
            mAcceptedCertificates.Add(new CertificateId("8AF533F96DEB39BD789660B83644E553E8D91738", "F01603F62B8DF5A868BB3069CDF999FB"));
            mAcceptedCertificates.Add(new CertificateId("31A07BBEC5B2891E262A131CAFA9622802AED5C8", "5447F2F237407FE3B32B5F7AC645D33D"));
            mAcceptedCertificates.Add(new CertificateId("6A812EF99286C1484E0337473A2D7DE326DD628B", "F91DB33D424FA902BCF2EEF422E6EBDD"));
            mAcceptedCertificates.Add(new CertificateId("63A481E3B9224E856B23F67C40A8112D1C3BD882", "C604C3E187E99C034C564A96CA813CB0"));
        }

        /// <summary>
        /// One accepted identity, compared by ordinal string equality. Both strings must therefore
        /// use the same letter case and format as GetCertHashString and
        /// CertificateMd5HashCalculator produce.
        /// </summary>
        private class CertificateId
        {
            internal readonly string ShaCertificateHash;
            internal readonly string Md5CertificateHash;

            internal CertificateId(string shaHash, string md5Hash)
            {
                ShaCertificateHash = shaHash;
                Md5CertificateHash = md5Hash;
            }
        }

        public static void AddAcceptedX509Certificate(X509Certificate certificate)
        {
            // Both hashes are computed before taking the lock, so only the append is serialized.
            CertificateId acceptedCertInfo = new CertificateId(
                certificate.GetCertHashString(),
                CertificateMd5HashCalculator.GetCertHashString(certificate));

            lock (mSyncLock)
            {
                mAcceptedCertificates.Add(acceptedCertInfo);
            }
        }

        internal static void AddAcceptedPlasticCertInfo(PlasticCertInfo certificate)
        {
            CertificateId acceptedCertInfo = new CertificateId(
                certificate.CertHashString, certificate.CalculatedMd5);

            lock (mSyncLock)
            {
                mAcceptedCertificates.Add(acceptedCertInfo);
            }
        }

        /// <summary>
        /// The loop keeps going after an MD5 mismatch, so a later entry with the same SHA and a
        /// matching MD5 still accepts the cert.
        /// </summary>
        internal static bool IsAcceptedPlasticCertInfo(PlasticCertInfo certificate)
        {
            lock (mSyncLock)
            {
                foreach (CertificateId cert in mAcceptedCertificates)
                {
                    if (certificate.CertHashString == cert.ShaCertificateHash)
                    {
                        if (certificate.CalculatedMd5 == cert.Md5CertificateHash)
                            return true;

                        ValidatorLogger.LogCertificateWithInvalidMd5(cert.Md5CertificateHash, certificate);
                    }
                }
            }

            return false;
        }

        internal static bool IsAcceptedX509Certificate(X509Certificate certificate)
        {
            lock (mSyncLock)
            {
                // MD5 is computed lazily, at most once per call, and only after some entry's SHA
                // matches.
                string md5Hash = null;

                foreach (CertificateId cert in mAcceptedCertificates)
                {
                    if (certificate.GetCertHashString() == cert.ShaCertificateHash)
                    {
                        if (md5Hash == null)
                            md5Hash = CertificateMd5HashCalculator.GetCertHashString(certificate);

                        if (md5Hash == cert.Md5CertificateHash)
                            return true;

                        // FromCert runs while mSyncLock is held, so its store lookup delays other
                        // callers of this class.
                        ValidatorLogger.LogCertificateWithInvalidMd5(cert.Md5CertificateHash, CertificateValidator.FromCert(certificate));
                    }
                }
            }

            return false;
        }

        static object mSyncLock = new object();

        static List<CertificateId> mAcceptedCertificates = new List<CertificateId>();
    }
}
