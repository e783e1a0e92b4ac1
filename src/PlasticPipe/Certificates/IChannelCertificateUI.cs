/*
 * Lets a user decide on new or changed server certificates by answering add to store, do not add,
 * or cancel. Hostname mismatches get a boolean answer.
 */
using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public interface IChannelCertificateUI
    {
        CertOperationResult
            AcceptNewServerCertificate(PlasticCertInfo serverCertificate);

        CertOperationResult
            AcceptChangedServerCertificate(PlasticCertInfo serverCertificate);

        bool AcceptInvalidHostname(string certHostname,
                                   string serverHostname);
    }

    public enum CertOperationResult
    {
        AddToStore,
        DoNotAddToStore,
        Cancel
    }
}
