/*
 * Interprets the SslPolicyErrors flags and X509 chain status that come with a TLS handshake. Chain
 * problems listed in ALLOWED_CHAIN_ERRORS are tolerated, so a chain whose statuses hold only those
 * flags still lets the certificate be validated by other means.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.Certificates
{
    public static class SslChannelValidationResultChecker
    {
        const X509ChainStatusFlags ALLOWED_CHAIN_ERRORS =
            X509ChainStatusFlags.NotTimeNested
            | X509ChainStatusFlags.UntrustedRoot
            | X509ChainStatusFlags.RevocationStatusUnknown
            | X509ChainStatusFlags.PartialChain
            | X509ChainStatusFlags.OfflineRevocation;

        public static bool IsAccepted(SslPolicyErrors errors)
        {
            return (errors == SslPolicyErrors.None);
        }

        public static bool IsValidCertificate(SslPolicyErrors errors)
        {
            return (!AreThereMissingCertificates(errors) &&
                    !ContainsChainErrors(errors));
        }

        public static bool IsValidHostName(SslPolicyErrors errors)
        {
            return !IsCertificateNameMismatch(errors);
        }

        public static bool IsCertificateValidationAllowed(
            SslPolicyErrors sslPolicyErrors,
            X509Chain chain)
        {
            // Without the chain-error flag, the chain statuses are not consulted at all.
            if (!ContainsChainErrors(sslPolicyErrors))
                return true;

            return IsCertificateValidationAllowed(chain);
        }

        static bool AreThereMissingCertificates(SslPolicyErrors errors)
        {
            return IsFlagSet(SslPolicyErrors.RemoteCertificateNotAvailable, errors);
        }

        static bool ContainsChainErrors(SslPolicyErrors errors)
        {
            return IsFlagSet(SslPolicyErrors.RemoteCertificateChainErrors, errors);
        }

        static bool IsCertificateNameMismatch(SslPolicyErrors errors)
        {
            return IsFlagSet(SslPolicyErrors.RemoteCertificateNameMismatch, errors);
        }

        static bool IsFlagSet(SslPolicyErrors flag, SslPolicyErrors flags)
        {
            // Every SslPolicyErrors flag checked here is a single bit, so this is a plain bit
            // test.
            return (flags & flag) == flag;
        }

        static bool IsCertificateValidationAllowed(X509Chain chain)
        {
            // A null status array or an empty one allows validation, while a single status with a
            // disallowed bit refuses it.
            if (chain.ChainStatus == null)
                return true;

            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                if (IsStopper(status.Status))
                    return false;
            }
            return true;
        }

        static bool IsStopper(X509ChainStatusFlags status)
        {
            // Masking out the tolerated bits leaves only the disallowed ones; for example,
            // UntrustedRoot combined with PartialChain masks to NoError and is allowed, while
            // NotTimeValid survives the mask and stops validation.
            return ((status & ~ALLOWED_CHAIN_ERRORS)) != X509ChainStatusFlags.NoError;
        }
    }
}
