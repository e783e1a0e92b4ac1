/*
 * Carries a server certificate's details as strings, plus flags for whether it is already
 * installed on the server and whether the user must confirm the certificate or its host name.
 */
using System;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Common
{
    [Serializable]
    public class PlasticCertInfo
    {
        public string Subject;
        public string Issuer;
        public string Format;
        public string ExpirationDateString;
        public string KeyAlgorithm;
        public string CertHashString;
        public string CalculatedMd5;

        public bool bAlreadyInstalledOnServer;
        public bool NeedsUserCertValidation;
        public bool NeedsUserHostValidation;
        public string Hostname;
        public string CertHostname;
    }
}
