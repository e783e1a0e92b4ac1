/*
 * Loads a certificate with its private key from a PFX file. A file with no private key, or any
 * load failure, is logged on the "Channel" logger and gives null instead of throwing, so callers
 * must check for null.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using Codice.LogWrapper;

namespace PlasticPipe.Certificates
{
    public static class PfxCertificate
    {
        public static X509Certificate2 Load(
            string pfxPath,
            string password)
        {
            try
            {
                X509Certificate2 result = new X509Certificate2(pfxPath, password);

                if (result.PrivateKey == null)
                {
                    mLog.ErrorFormat(
                        "Certificate '{0}' is not valid. It doesn't include a private key",
                        pfxPath);
                    return null;
                }

                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error importing certificate '{0}': {1},",
                    pfxPath, ex.Message);

                mLog.Debug(ex.StackTrace);
                return null;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}
