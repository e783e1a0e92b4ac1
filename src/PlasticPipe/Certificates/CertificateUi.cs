/*
 * Decides whether a server certificate or a mismatched hostname is accepted. It checks the
 * installed stores and the in-memory accepted lists first, and asks the registered
 * IChannelCertificateUI handler only when those don't settle it. RegisterHandler must run before
 * AcceptInvalidHostname or AcceptServerCertificate, since both call the handler without checking
 * it; callers can test IsInitialized. Accepted answers are recorded in CertificatesAcceptedByUser,
 * CertificatesPendingToBeInstalled or HostAliasesAcceptedByUser, so later checks skip the prompt.
 */
using System;

using Codice.Client.Common;
using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public class CertificateUi
    {
        public static bool IsInitialized { get { return mHandler != null; } }

        public static void RegisterHandler(IChannelCertificateUI handler)
        {
            mHandler = handler;
        }

        /// <summary>
        /// An installed cert returns AddToStore, and one already accepted in this process returns
        /// DoNotAddToStore, both without prompting. Otherwise a Cancel answer is returned
        /// unrecorded; any other answer marks the cert accepted, and AddToStore also queues it so
        /// CertificateValidator.IsValid installs it on its next match.
        /// </summary>
        public static CertOperationResult AcceptServerCertificateForServer(PlasticCertInfo cert)
        {
            if (CertificateValidator.IsCertificateInstalled(cert))
                return CertOperationResult.AddToStore;

            if (CertificatesAcceptedByUser.IsAcceptedPlasticCertInfo(cert))
                return CertOperationResult.DoNotAddToStore;

            CertOperationResult result = AcceptServerCertificate(cert);

            if (result == CertOperationResult.Cancel)
                return result;

            if (result == CertOperationResult.AddToStore)
                CertificatesPendingToBeInstalled.Add(cert);

            CertificatesAcceptedByUser.AddAcceptedPlasticCertInfo(cert);

            return result;
        }

        public static bool AcceptInvalidHostname(string certHostname, string serverHostname)
        {
            if (HostAliasesAcceptedByUser.IsAlreadyAccepted(
                certHostname, serverHostname))
                return true;

            bool bAccepted = mHandler.AcceptInvalidHostname(
                certHostname, serverHostname);

            if (bAccepted)
                HostAliasesAcceptedByUser.Add(
                    certHostname, serverHostname);

            return bAccepted;
        }

        /// <summary>
        /// Returns the "CN=" field up to the next comma. For example, "O=Org, CN=host, C=US" gives
        /// the substring "CN=host, C=US", its comma is at 7, and the result is "CN=host".
        /// </summary>
        public static string GetCnField(string s)
        {
            if (s == null || s.Length == 0)
            {
                return ""; // We need something to print.
            }

            int posCN = s.IndexOf("CN=");

            if (posCN == -1)
            {
                return s; // CN is missing; return the whole thing.
            }

            string strCN = s.Substring(posCN);

            int comma = strCN.IndexOf(',');

            if (comma == -1)
            {
                return strCN; // CN is a the only field return the whole thing.
            }

            string strMoreFields = strCN.Substring(0, comma);

            return strMoreFields;
        }

        internal static CertOperationResult AcceptServerCertificate(PlasticCertInfo cert)
        {
            // When the info came from CertificateValidator.FromCert, this flag means the client
            // store already holds a cert with the same subject, so the handler is asked about a
            // changed cert rather than a new one.
            if (!cert.bAlreadyInstalledOnServer)
                return mHandler.AcceptNewServerCertificate(cert);

            return mHandler.AcceptChangedServerCertificate(cert);
        }

        static IChannelCertificateUI mHandler;
    }
}
