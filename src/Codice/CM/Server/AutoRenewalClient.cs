/*
 * Fetches a renewed license for a token over HTTP. The endpoint template comes from
 * autorenewalservice.conf or a built-in default, and the token fills its {0} placeholder. The text
 * response, stripped of surrounding double quotes, is base64-decoded into the returned bytes.
 */
using System;
using System.Net;

using Codice.Utils;

namespace Codice.CM.Server
{
    public class AutoRenewalClient : IDisposable
    {
        public AutoRenewalClient()
        {
            mWebClient = new WebClient();
            mServiceUri = GetEndpointBaseUri();
        }

        public void Dispose()
        {
            mWebClient.Dispose();
        }

        public byte[] GetAutorenewedLicense(string token)
        {
            mWebClient.Headers.Add("Accept: text/plain");

            string license = mWebClient.DownloadString(
                string.Format(mServiceUri, token));

            // Trim removes any leading and trailing double quotes, so a quoted body decodes like a
            // bare one. Invalid base64 throws FormatException.
            return Convert.FromBase64String(license.Trim('\"'));
        }

        string GetEndpointBaseUri()
        {
            string url = URLUtils.GetUrlFromConfigFile(AUTO_RENEWAL_SERVICE_FILE);

            if (string.IsNullOrEmpty(url))
                return DEFAULT_AUTO_RENEWAL_SERVICE_URL;

            return url;
        }

        const string AUTO_RENEWAL_SERVICE_FILE = "autorenewalservice.conf";
        const string DEFAULT_AUTO_RENEWAL_SERVICE_URL =
            "http://www.licensing-service.example/download/API/LicenseFromToken/{0}";

        WebClient mWebClient;
        string mServiceUri;
    }
}
