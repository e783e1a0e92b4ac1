/*
 * Fetches license bytes from the remote auto-renewal service, using the token from LicenseHelper.
 * It returns null, after logging, when there is no token or the request fails. An HTTP 403 is the
 * one failure turned into data: it is replaced by the bytes LicenseHelper builds for a remotely
 * disabled license. The client is disposed on every path through the finally block.
 */
using System;
using System.Net;

using Codice.Client.BaseCommands;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace SecurityManager.License
{
    internal static class LicenseDownloader
    {
        public static byte[] DownloadLicenseData()
        {
            string licenseToken = LicenseHelper.GetLicenseToken();

            // Without a token no request is made.
            if (licenseToken == null)
                return null;

            AutoRenewalClient client = new AutoRenewalClient();

            try
            {
                byte[] licenseData = client.GetAutorenewedLicense(licenseToken);

                mLog.InfoFormat("The license was correctly downloaded.");

                return licenseData;
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;

                // Failures that produced no HTTP response, such as a refused connection, are
                // logged and give null.
                if (response == null)
                {
                    LogException(ex);
                    return null;
                }

                // Forbidden is read as the license having been disabled remotely.
                // LicenseStatusChecker later recognizes the built data as remotely disabled when
                // auto-renewal is on.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    mLog.InfoFormat("The license was remotely disabled.");
                    return LicenseHelper.BuildRemotelyDisabledLicenseData();
                }

                LogException(ex);
                return null;
            }
            catch (Exception ex)
            {
                LogException(ex);
                return null;
            }
            finally
            {
                client.Dispose();
            }
        }

        static void LogException(Exception e)
        {
            mLog.ErrorFormat("Unable to download the remote auto-renewal license: {0}",
                e.Message);
            mLog.DebugFormat("Stack trace:{0}{1}",
                Environment.NewLine, e.StackTrace);
        }

        static readonly ILog mLog =
            LogManager.GetLogger("LicenseManager");
    }
}
