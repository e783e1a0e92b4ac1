/*
 * Holds the certificates the user chose to install, keyed by SHA hash string, until
 * CertificateValidator.IsValid meets the matching live certificate and installs it. A lookup
 * removes the entry, so each queued certificate triggers at most one install. mLock guards the
 * dictionary, and mismatch logging happens after the lock is released.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticPipe.Certificates
{
    public static class CertificatesPendingToBeInstalled
    {
        /// <summary>
        /// A second entry with the same SHA and MD5 is ignored. One with the same SHA but a
        /// different MD5 leaves the first entry in place and only logs the mismatch.
        /// </summary>
        public static void Add(PlasticCertInfo certInfo)
        {
            PlasticCertInfo otherCertInfo;

            lock (mLock)
            {
                if (!mPendingList.TryGetValue(certInfo.CertHashString, out otherCertInfo))
                {
                    mPendingList.Add(certInfo.CertHashString, certInfo);
                    return;
                }

                if (otherCertInfo.CalculatedMd5 == certInfo.CalculatedMd5)
                    return;
            }

            ValidatorLogger.LogCertificateWithInvalidMd5(otherCertInfo.CalculatedMd5, certInfo);
        }

        internal static bool NeedToBeInstalled(X509Certificate cert)
        {
            PlasticCertInfo certInfo;

            lock (mLock)
            {
                if (!mPendingList.TryGetValue(cert.GetCertHashString(), out certInfo))
                    return false;

                // The entry is removed before the MD5 check, so a mismatch also drops it and no
                // later call will install it.
                mPendingList.Remove(cert.GetCertHashString());

                string md5Hash = CertificateMd5HashCalculator.GetCertHashString(cert);

                if (md5Hash == certInfo.CalculatedMd5)
                    return true;
            }

            ValidatorLogger.LogCertificateWithInvalidMd5(certInfo.CalculatedMd5, CertificateValidator.FromCert(cert));
            return false;
        }

        static object mLock = new object();

        static Dictionary<string, PlasticCertInfo> mPendingList = new Dictionary<string, PlasticCertInfo>();
    }
}
