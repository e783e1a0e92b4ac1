/*
 * Creates RSA self-signed certificates with a "CN=" plus host subject, valid for ten years, and
 * writes them as password-protected PFX files. GenerateCertificate tries SHA256 first and falls
 * back to SHA1 only on a CryptographicException. Other failures, and a failed SHA1 attempt, are
 * logged as warnings and never thrown. Create keeps an existing file, and otherwise uses the host
 * from SafeGetHostName and a fixed password.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Codice.LogWrapper;

using PlasticPipe.Server;

namespace PlasticPipe.Certificates
{
    public static class SelfSignedCertificate
    {
        public static void GenerateSelfSignedCertificateForTesting(
            string csetFileName,
            string hostName,
            string password)
        {
            GenerateCertificate(csetFileName, hostName, password);
        }

        /// <summary>
        /// Relative names resolve against the folder of the executing assembly; for example,
        /// "server.pfx" becomes that folder plus "server.pfx". Rooted paths are returned unchanged.
        /// </summary>
        public static string GetFullPathForPfx(string certFileName)
        {
            string dllFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (!Path.IsPathRooted(certFileName))
                return Path.Combine(dllFolder, certFileName);
            return certFileName;
        }

        /// <summary>
        /// Only the file's existence is checked, not whether it holds a usable certificate, so
        /// repeated calls never overwrite it.
        /// </summary>
        public static void Create(string fullPath)
        {
            if (File.Exists(fullPath))
                return;

            GenerateCertificate(fullPath, SafeGetHostName.Get(), "PFX_PASSWORD_PLACEHOLDER");
        }

        static void GenerateCertificate(string path, string hostName, string password)
        {
            mLog.InfoFormat("Creating self-signed certificate '{0}' for host '{1}'",
                path, hostName);

            string subject = GetSubject(hostName);
            DateTime utcNow = DateTime.Now;
            // The validity runs from the current time to the same moment ten years later, and both
            // ends pass unchanged to CreateSelfSigned.
            DateTime now10years = utcNow.AddYears(10);

            try
            {
                GenerateCertificateWithAlgorithm(
                    path, subject, utcNow, now10years, password, "SHA256");
                return;
            }
            catch (CryptographicException ex)
            {
                mLog.InfoFormat("SHA256 self-signed certificate cannot be created. An SHA1 will be created. Error:{0}", ex.Message);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Failed to autocreate sha256 self-signed certificate (file:{0}): {1}",
                    path, ex.Message);
                return;
            }

            try
            {
                GenerateCertificateWithAlgorithm(
                    path, subject, utcNow, now10years, password, "SHA1");
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Failed to autocreate SHA1 self-signed certificate (file:{0}): {1}",
                    path, ex.Message);
            }
        }

        static string GetSubject(string hostName)
        {
            return "CN=" + hostName;
        }

        /// <summary>
        /// Signs with PKCS#1 padding and the named hash. The PFX export is encrypted with the
        /// password, and WriteAllBytes replaces any existing file at path.
        /// </summary>
        static void GenerateCertificateWithAlgorithm(
            string path,
            string subject,
            DateTime notBeforeUtc,
            DateTime notAfterUtc,
            string plainTextPassword,
            string hashAlgorithm)
        {
            X509Certificate2 cert = null;

            using (RSA rsa = RSA.Create())
            {
                CertificateRequest req = new CertificateRequest(
                    subject,
                    rsa,
                    new HashAlgorithmName(hashAlgorithm),
                    RSASignaturePadding.Pkcs1);

                cert = req.CreateSelfSigned(notBeforeUtc, notAfterUtc);
            }

            File.WriteAllBytes(
                path,
                cert.Export(X509ContentType.Pfx, plainTextPassword));
        }

        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}
