/*
 * Holds the default file name and password for a self-signed certificate.
 */
namespace PlasticPipe.Certificates
{
    public static class SelfSignedCertificateSettings
    {
        public const string DefaultCertificateFile = "ssl-certificate.pfx";
        public const string DefaultCertificateFilePassword = "<certificate-password>";
    }
}
