/*
 * Decides whether a tube server certificate is accepted. It passes with no policy errors, or when
 * the only error is a chain error and every chain status is UntrustedRoot.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.Tube
{
    internal static class TubeSslCertificateValidator
    {
        internal static bool Validate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            // A chain error combined with another flag, such as a name mismatch, does not equal
            // the single flag and is rejected.
            if (sslPolicyErrors != SslPolicyErrors.RemoteCertificateChainErrors)
                return false;

            foreach(X509ChainStatus chainStatus in chain.ChainStatus)
            {
                if (chainStatus.Status != X509ChainStatusFlags.UntrustedRoot)
                    return false;
            }

            return true;
        }
    }
}
