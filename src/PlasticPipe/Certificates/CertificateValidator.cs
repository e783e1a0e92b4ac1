/*
 * Checks a server certificate on the client in this order: the in-process accepted list, the
 * validity dates, the installed certificate stores, and finally the user through CertificateUi.
 * Store lookups search the PLASTIC_STORE_NAME store and then the personal "My" store, each under
 * CurrentUser before LocalMachine. A match needs the identifying fields plus equal SHA and MD5
 * hashes. Certificates the user chooses to keep are written to the PLASTIC_STORE_NAME store under
 * CurrentUser, either at once or on the next validation through CertificatesPendingToBeInstalled.
 * The timed entry points log a warning when they take over 500 ms.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using Codice.Client.Common;
using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public static class CertificateValidator
    {
        /// <summary>
        /// Null gives false. A cert already accepted in this process passes without any date check,
        /// and is installed first if CertificateUi queued it for installation. Otherwise a date out
        /// of range fails before any store lookup or prompt. A cert found in a store or approved by
        /// the user is added to the accepted list, so later calls take the fast path.
        /// </summary>
        public static bool IsValid(X509Certificate certificate)
        {
            if (certificate == null)
                return false;

            // TickCount is in milliseconds; the finally block measures the elapsed time on every
            // return path, including exceptions.
            int startTicks = Environment.TickCount;

            try
            {
                if (CertificatesAcceptedByUser.IsAcceptedX509Certificate(certificate))
                {
                    if (CertificatesPendingToBeInstalled.NeedToBeInstalled(certificate))
                        InstallCertificate(certificate);

                    return true;
                }

                if (!IsCertificateDateRangeValid(certificate))
                    return false;

                if (!IsInstalled(certificate) &&
                    !IsAcceptedByUser(certificate))
                    return false;

                CertificatesAcceptedByUser.AddAcceptedX509Certificate(certificate);

                return true;
            }
            finally
            {
                int time = Environment.TickCount - startTicks;

                if (time > 500)
                    ValidatorLogger.Log.WarnFormat("CertificateValidator.IsValid took {0} ms, probably too long", time);
            }
        }

        /// <summary>
        /// Builds a PlasticCertInfo snapshot for prompts and logs. CalculatedMd5 sits beside the
        /// SHA hash string so later matches can require both hashes to agree.
        /// </summary>
        internal static PlasticCertInfo FromCert(X509Certificate cert)
        {
            int startTicks = Environment.TickCount;

            try
            {
                PlasticCertInfo info = new PlasticCertInfo();

                info.Subject = cert.Subject;
                info.Issuer = cert.Issuer;
                info.Format = cert.GetFormat();
                info.ExpirationDateString = cert.GetExpirationDateString();
                info.KeyAlgorithm = cert.GetKeyAlgorithm();
                info.CertHashString = cert.GetCertHashString();
                info.CalculatedMd5 = CertificateMd5HashCalculator.GetCertHashString(cert);
                // True when the PLASTIC_STORE_NAME store under CurrentUser already holds any cert
                // with this subject.
                info.bAlreadyInstalledOnServer = ContainsInstalledCertificatesForHost(cert);

                return info;
            }
            finally
            {
                int time = Environment.TickCount - startTicks;

                if (time > 500)
                    ValidatorLogger.Log.WarnFormat("CertificateValidator.FromCert took {0} ms, probably too long", time);
            }
        }

        /// <summary>
        /// Same store order as IsInstalled (PLASTIC_STORE_NAME, then "My"), but it works from the
        /// stored subject and hash strings instead of a live certificate.
        /// </summary>
        internal static bool IsCertificateInstalled(PlasticCertInfo cert)
        {
            int startTicks = Environment.TickCount;

            try
            {
                if (IsPlasticInstalledCertificate(cert))
                    return true;

                return IsPersonalInstalledCertificate(cert);
            }
            finally
            {
                int time = Environment.TickCount - startTicks;

                if (time > 500)
                    ValidatorLogger.Log.WarnFormat("CertificateValidator.IsCertificateInstalled took {0} ms, probably too long", time);
            }
        }

        static bool IsPlasticInstalledCertificate(PlasticCertInfo cert)
        {
            return IsCertificateInstalled(cert, PLASTIC_STORE_NAME);
        }

        static bool IsPersonalInstalledCertificate(PlasticCertInfo cert)
        {
            return IsCertificateInstalled(cert, "My");
        }

        /// <summary>
        /// CurrentUser is searched first, and LocalMachine only when the cert isn't found there.
        /// Any exception from the LocalMachine attempt is logged at debug level and counts as not
        /// installed.
        /// </summary>
        static bool IsCertificateInstalled(PlasticCertInfo cert, string storeName)
        {
            X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);

            if (IsCertificateInstalled(cert, store))
                return true;

            try
            {
                store = new X509Store(storeName, StoreLocation.LocalMachine);
                return IsCertificateInstalled(cert, store);
            }
            catch (Exception e)
            {
                // The store is not accessible because the current user is not admin
                ValidatorLogger.Log.DebugFormat("The local machine certificates are not accessible. Error: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Prefers the X509Certificate2 NotBefore and NotAfter values. Without them it parses the
        /// string dates, and a date that fails to parse lets the cert pass. An unparseable
        /// effective date returns true before the expiration date is even read.
        /// </summary>
        static bool IsCertificateDateRangeValid(X509Certificate certificate)
        {
            DateTime currentDate = DateTime.Now;

            if (CertificateVersionConverter.TryToConvertToVersion2(
                    certificate, out X509Certificate2 cert2))
            {
                // DateTime.Now and NotAfter/NotBefore are both local times, so they compare
                // directly. For example, one second past NotAfter returns false.
                if (currentDate > cert2.NotAfter)
                {
                    ValidatorLogger.Log.DebugFormat("The certificate is expired. Expiration date {0}", cert2.NotAfter);
                    return false;
                }

                if (currentDate < cert2.NotBefore)
                {
                    ValidatorLogger.Log.DebugFormat("The certificate is not still valid. Effective date {0}", cert2.NotBefore);
                    return false;
                }

                return true;
            }

            string strCertificateEffectiveDate = certificate.GetEffectiveDateString();

            if (!DateTime.TryParse(strCertificateEffectiveDate, out DateTime effectiveDate))
            {
                ValidatorLogger.Log.Info("The certificate effective date cannot be checked");
                return true;
            }

            if (currentDate < effectiveDate)
            {
                ValidatorLogger.Log.DebugFormat("The certificate is not still valid. Effective date {0}", effectiveDate);
                return false;
            }

            string strCertificateExpirationDate = certificate.GetExpirationDateString();

            if (!DateTime.TryParse(strCertificateExpirationDate, out DateTime expirationDate))
            {
                ValidatorLogger.Log.Info("The certificate expiration date cannot be checked");
                return true;
            }

            if (currentDate > expirationDate)
            {
                ValidatorLogger.Log.DebugFormat("The certificate is expired. Expiration date {0}", expirationDate);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A store cert matches only when subject, SHA hash string and MD5 hash string all equal
        /// the snapshot's. The cheap string checks run first, so MD5 is computed only for
        /// candidates.
        /// </summary>
        static bool IsCertificateInstalled(PlasticCertInfo cert, X509Store store)
        {
            try
            {
                // OpenExistingOnly does not create a missing store. Opening one throws
                // CryptographicException, which is reported as not installed.
                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Enumerator e = store.Certificates.GetEnumerator();

                while (e.MoveNext())
                {
                    X509Certificate2 installedCert = e.Current;

                    if (installedCert.Subject != cert.Subject)
                        continue;

                    if (installedCert.GetCertHashString() != cert.CertHashString)
                        continue;

                    string md5Hash = CertificateMd5HashCalculator.GetCertHashString(installedCert);

                    if (md5Hash == cert.CalculatedMd5)
                        return true;
                }

                return false;
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                ValidatorLogger.Log.DebugFormat(
                    "IsCertificateInstalled. The store '{0}' at '{1}' cannot be open. Error: {2}",
                    store.Name, store.Location, e.Message);
                return false;
            }
            finally
            {
                // Runs on every path, including after a failed Open.
                store.Close();
            }
        }

        /// <summary>
        /// Store search for a live certificate. It uses the same store and location order as the
        /// PlasticCertInfo path, but matching goes through ContainsCertificate.
        /// </summary>
        static bool IsInstalled(X509Certificate certificate)
        {
            if (IsPlasticInstalledCertificate(certificate))
                return true;

            return IsPersonalInstalledCertificate(certificate);
        }

        /// <summary>
        /// With no handler registered there is nobody to ask, so a cert not found in any store is
        /// rejected.
        /// </summary>
        static bool IsAcceptedByUser(X509Certificate certificate)
        {
            if (!CertificateUi.IsInitialized)
                return false;

            // FromCert is built here only when a prompt is actually needed, since it reads the
            // store and computes an MD5 hash.
            CertOperationResult acceptOperation =
                CertificateUi.AcceptServerCertificate(FromCert(certificate));

            return ProcessCertOperationResult(certificate, acceptOperation);
        }

        /// <summary>
        /// Maps the user's answer to the validation result. Cancel gives false. DoNotAddToStore
        /// gives true without touching any store. AddToStore installs at once, because this path
        /// runs during validation and so has the certificate in hand. An unknown value throws
        /// NotSupportedException.
        /// </summary>
        static bool ProcessCertOperationResult(
            X509Certificate certificate, CertOperationResult result)
        {
            switch (result)
            {
                case CertOperationResult.Cancel:
                    ValidatorLogger.Log.InfoFormat("The certificate {0} has been rejected by the user", certificate.GetCertHashString());
                    return false;
                case CertOperationResult.DoNotAddToStore:
                    ValidatorLogger.Log.InfoFormat("The certificate {0} has been accepted by the user, but it will not be installed.", certificate.GetCertHashString());
                    return true;
                case CertOperationResult.AddToStore:
                    ValidatorLogger.Log.InfoFormat("The certificate {0} has been accepted by the user and it's going to be installed.", certificate.GetCertHashString());
                    InstallCertificate(certificate);
                    return true;
                default:
                    throw new NotSupportedException("Not supported user action:" + result.ToString());
            }
        }

        /// <summary>
        /// Any exception from the LocalMachine lookup, such as lacking rights, is logged and
        /// treated as not installed.
        /// </summary>
        static bool IsPlasticInstalledCertificate(X509Certificate certificate)
        {
            if (IsCertificateInstalled(certificate, PLASTIC_STORE_NAME, StoreLocation.CurrentUser))
                return true;

            try
            {
                return IsCertificateInstalled(certificate, PLASTIC_STORE_NAME, StoreLocation.LocalMachine);
            }
            catch (Exception e)
            {
                // The store is not accessible because the current user is not admin
                ValidatorLogger.Log.DebugFormat("The local machine certificates are not accessible. Error: {0}", e.Message);
                return false;
            }
        }

        static bool IsPersonalInstalledCertificate(X509Certificate certificate)
        {
            if (IsCertificateInstalled(
                    certificate, StoreName.My, StoreLocation.CurrentUser))
                return true;

            try
            {
                return IsCertificateInstalled(
                    certificate, StoreName.My, StoreLocation.LocalMachine);
            }
            catch (Exception e)
            {
                // The store is not accessible because the current user is not admin
                ValidatorLogger.Log.DebugFormat(
                    "The local machine certificates are not accessible. Error: {0}",
                    e.Message);
                return false;
            }
        }

        static bool IsCertificateInstalled(
            X509Certificate certificate, StoreName storeName, StoreLocation storeLocation)
        {
            X509Store store = new X509Store(storeName, storeLocation);
            return IsCertificateInstalled(certificate, store);
        }

        static bool IsCertificateInstalled(
            X509Certificate certificate, string storeName, StoreLocation storeLocation)
        {
            X509Store store = new X509Store(storeName, storeLocation);
            return IsCertificateInstalled(certificate, store);
        }

        /// <summary>
        /// Open failures are reported as not installed rather than thrown, and the store is always
        /// closed.
        /// </summary>
        static bool IsCertificateInstalled(X509Certificate certificate, X509Store store)
        {
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);

                return ContainsCertificate(certificate, store.Certificates);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                ValidatorLogger.Log.DebugFormat(
                    "IsCertificateInstalled. The store '{0}' at '{1}' cannot be open. Error: {2}",
                    store.Name, store.Location, e.Message);
                return false;
            }
            finally { store.Close(); }
        }

        /// <summary>
        /// A thumbprint lookup is used when the cert converts to X509Certificate2; otherwise it
        /// falls back to a lookup by serial number.
        /// </summary>
        static bool ContainsCertificate(
            X509Certificate certificate,
            X509Certificate2Collection certificates)
        {
            if (CertificateVersionConverter.TryToConvertToVersion2(
                    certificate, out X509Certificate2 cert2))
            {
                return ContainsCertificate_V2(cert2, certificates);
            }

            return ContainsCertificate_V1(certificate, certificates);
        }

        static bool ContainsCertificate_V1(
            X509Certificate certificate,
            X509Certificate2Collection certificates)
        {
            // validOnly is false, so expired or untrusted store entries are still found; dates are
            // checked separately in IsCertificateDateRangeValid.
            X509Certificate2Collection certsFound = certificates.Find(
                X509FindType.FindBySerialNumber,
                certificate.GetSerialNumberString(),
                false);

            if (certsFound.Count == 0)
                return false;

            X509Certificate2Enumerator e = certsFound.GetEnumerator();

            while (e.MoveNext())
            {
                X509Certificate installedCert = (X509Certificate)e.Current;

                // X.509 serial numbers are unique only per issuer, so the issuer must match too,
                // and then both hashes.
                if (installedCert.Issuer != certificate.Issuer)
                    continue;

                if (installedCert.GetCertHashString() != certificate.GetCertHashString())
                    continue;

                if (!HaveSameMd5Hash(installedCert, certificate))
                    continue;

                return true;
            }

            return false;
        }

        static bool ContainsCertificate_V2(
            X509Certificate2 certificate,
            X509Certificate2Collection certificates)
        {
            // The thumbprint already pins the cert contents, and the MD5 comparison is an extra
            // check on each hit.
            X509Certificate2Collection certsFound = certificates.Find(
                X509FindType.FindByThumbprint,
                certificate.Thumbprint,
                false);

            if (certsFound.Count == 0)
                return false;

            X509Certificate2Enumerator e = certsFound.GetEnumerator();

            while (e.MoveNext())
            {
                X509Certificate installedCert = e.Current;

                if (!HaveSameMd5Hash(installedCert, certificate))
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the raw MD5 digests byte by byte through HashComparer, instead of their string
        /// forms.
        /// </summary>
        static bool HaveSameMd5Hash(X509Certificate cert1, X509Certificate cert2)
        {
            return HashComparer.AreEquals(
                CertificateMd5HashCalculator.GetCertHash(cert1),
                CertificateMd5HashCalculator.GetCertHash(cert2));
        }

        /// <summary>
        /// Only the subject is compared, so any cert for the same subject counts, even one with
        /// different contents. That is what lets the prompt report a changed cert. Open failures
        /// give false.
        /// </summary>
        static bool ContainsInstalledCertificatesForHost(X509Certificate certificate)
        {
            X509Store store = new X509Store(
                PLASTIC_STORE_NAME, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection collection =
                    store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName,
                        certificate.Subject,
                        false);

                return collection.Count > 0;
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                ValidatorLogger.Log.DebugFormat(
                    "ContainsInstalledCertificatesForHost. The store '{0}' at '{1}' cannot be open. Error: {2}",
                    store.Name, store.Location, e.Message);
                return false;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// A cert that can't convert to X509Certificate2 is logged and skipped. ReadWrite without
        /// OpenExistingOnly creates the store if it is missing. Exceptions from Open or Add reach
        /// the caller after the store is closed.
        /// </summary>
        static void InstallCertificate(X509Certificate certificate)
        {
            if (!CertificateVersionConverter.TryToConvertToVersion2(
                certificate, out X509Certificate2 cert2))
            {
                ValidatorLogger.Log.ErrorFormat(
                    "The certificate {0} cannot be installed.", certificate.GetCertHashString());
                return;
            }

            X509Store store = new X509Store(PLASTIC_STORE_NAME, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadWrite);

                store.Add(cert2);
            }
            finally
            {
                store.Close();
            }

            ValidatorLogger.Log.InfoFormat("The certificate {0} has been installed.", certificate.GetCertHashString());
        }

        const string PLASTIC_STORE_NAME = "Plastic Client";
    }
}
