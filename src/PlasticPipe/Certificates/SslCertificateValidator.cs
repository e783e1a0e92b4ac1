/*
 * Decides whether a server's TLS certificate is accepted, using the signature of a remote
 * certificate validation callback. A connection with no policy errors is accepted at once.
 * Otherwise the certificate and its host name are checked separately, and the connection is
 * accepted only if both checks pass. On rejection the validator keeps a certificate info record
 * that notes which check failed, along with the expected and certificate host names, and
 * GetNotValidatedCertInfo hands that record back. Each outcome is passed to the logger.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    internal class SslCertificateValidator
    {
        internal SslCertificateValidator(string hostName)
        {
            mHostName = hostName;
        }

        internal bool CertificateValidation(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (SslChannelValidationResultChecker.IsAccepted(sslPolicyErrors))
                {
                    ValidatorLogger.LogValidCertificateInfo(
                        sender, certificate, chain, sslPolicyErrors);
                    return true;
                }

                // The certificate passes if the platform found neither a missing certificate nor a
                // chain error, or if every chain error is of a tolerated kind and the certificate
                // passes the separate validator.
                bool bValidCert =
                    IsValidCertificate(certificate, chain, sslPolicyErrors);
                string certHostname = CertificateHostValidator.GetCertificateHostName(certificate);
                bool bValidCertHost = IsValidCertificateHostName(
                    sslPolicyErrors, mHostName, certHostname);

                if (bValidCert && bValidCertHost)
                {
                    ValidatorLogger.LogAcceptedCertificate(
                        sender, certificate, chain, sslPolicyErrors);
                    return true;
                }

                ValidatorLogger.LogInvalidCertificateError(
                    sender, certificate, chain, sslPolicyErrors);

                mNotValidatedCertificate = CertificateValidator.FromCert(certificate);
                // Each Needs flag is true exactly when its own check failed, and both are set when
                // both checks failed.
                mNotValidatedCertificate.NeedsUserCertValidation = !bValidCert;
                mNotValidatedCertificate.NeedsUserHostValidation = !bValidCertHost;
                mNotValidatedCertificate.Hostname = mHostName;
                mNotValidatedCertificate.CertHostname = certHostname;

                return false;
            }
            catch (Exception ex)
            {
                ValidatorLogger.LogValidationCertificateError(
                    sender, certificate, chain, sslPolicyErrors, ex);
                // The exception is logged with the validation details and then rethrown unchanged
                // to the caller.
                throw;
            }
        }

        internal PlasticCertInfo GetNotValidatedCertInfo()
        {
            // Returns the record from the most recent rejection; it stays null until a rejection
            // happens, and a later accepted call does not clear it.
            return mNotValidatedCertificate;
        }

        static bool IsValidCertificateHostName(
            SslPolicyErrors sslPolicyErrors,
            string hostName,
            string certHostName)
        {
            return (SslChannelValidationResultChecker.IsValidHostName(sslPolicyErrors) ||
                    CertificateHostValidator.IsValidCertificateHost(hostName, certHostName));
        }

        static bool IsValidCertificate(
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return (SslChannelValidationResultChecker.IsValidCertificate(sslPolicyErrors) ||
                    (SslChannelValidationResultChecker.IsCertificateValidationAllowed(sslPolicyErrors, chain) &&
                    CertificateValidator.IsValid(certificate)));
        }

        string mHostName;
        PlasticCertInfo mNotValidatedCertificate;
    }
}
