/*
 * Extracts a host name from a server certificate and decides whether a certificate issued to that
 * name may be accepted for the host being contacted. GetCertificateHostName first asks the
 * X509Certificate2 form for its simple name, and falls back to parsing a single CN entry out of
 * the Subject string. IsValidCertificateHost never compares the two names itself. It rejects a
 * missing certificate name and otherwise lets IsAcceptedByUser decide, either by prompting through
 * CertificateUi or by looking up pairs accepted earlier.
 */
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.Certificates
{
    public static class CertificateHostValidator
    {
        /// <summary>
        /// Returns false only for a null certificate name; every other outcome, including identical
        /// names, is left to IsAcceptedByUser.
        /// </summary>
        public static bool IsValidCertificateHost(string hostName, string certHostName)
        {
            if (certHostName == null)
            {
                ValidatorLogger.Log.Debug("The certificate host cannot be found.");
                return false;
            }

            // IsAcceptedByUser takes the certificate name first and the contacted host second, the
            // reverse of this method's parameters.
            bool isAccepted = IsAcceptedByUser(certHostName, hostName);

            if (isAccepted)
                ValidatorLogger.Log.DebugFormat(
                    "The certificate issued to {0} is acepted to {1}.",
                    certHostName,
                    hostName);

            return isAccepted;
        }

        public static string GetCertificateHostName(X509Certificate certificate)
        {
            if (certificate == null)
                return null;

            X509Certificate2 certificate2;

            // If the conversion fails or the simple name is empty, control falls through to
            // parsing the Subject text.
            if (CertificateVersionConverter.TryToConvertToVersion2(certificate, out certificate2))
            {
                string dnsName = certificate2.GetNameInfo(X509NameType.SimpleName, false);

                if (!string.IsNullOrEmpty(dnsName))
                    return dnsName;
            }

            // Captures everything after "CN=" up to the next comma, allowing spaces around '=';
            // for Subject "CN=myhost, O=Org" the capture is "myhost".
            Regex certLevel1Regex = new Regex(@"CN\s*=\s*([^,]*)");

            MatchCollection certLevel1Matches = certLevel1Regex.Matches(certificate.Subject);

            // Zero matches and more than one match both give null, so a Subject with several CN
            // entries yields no name.
            if (certLevel1Matches.Count != 1)
                return null;

            if (!certLevel1Matches[0].Success)
                return null;

            // Groups[0] is the whole "CN=..." match and Groups[1] is the captured name, so fewer
            // than two groups means nothing was captured.
            if (certLevel1Matches[0].Groups.Count < 2)
                return null;

            return certLevel1Matches[0].Groups[1].Value;
        }

        /// <summary>
        /// When no certificate UI has been initialized, only host pairs already stored in
        /// HostAliasesAcceptedByUser pass. Otherwise the user is asked on each call and the answer
        /// is logged at info level.
        /// </summary>
        static bool IsAcceptedByUser(string certHostName, string hostName)
        {
            if (!CertificateUi.IsInitialized)
                return HostAliasesAcceptedByUser.IsAlreadyAccepted(certHostName, hostName);

            if (!CertificateUi.AcceptInvalidHostname(certHostName, hostName))
            {
                ValidatorLogger.Log.InfoFormat(
                    "The certificate issued to {0} has not been acepted to {1} by the user.",
                    certHostName,
                    hostName);

                return false;
            }

            ValidatorLogger.Log.InfoFormat(
                "The certificate issued to {0} has been acepted to {1} by the user.",
                certHostName,
                hostName);

            return true;
        }
    }
}
