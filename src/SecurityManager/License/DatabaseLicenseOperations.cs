/*
 * Moves raw license bytes between the server and the repositories database, where they are stored
 * as a Base64 string. Retrieve decodes the stored text and parses it with LicenseReader, passing
 * whether the server is not FIPS compliant. Both methods log any exception and swallow it.
 * Retrieve then returns null and Store simply returns, so callers see a failure only as a null
 * license or unchanged stored data.
 */
using System;

using Codice.CM.License;
using Codice.CM.Server;
using Codice.Client.BaseCommands;
using Codice.CM.Common;
using Codice.CM.Data;

using Codice.LogWrapper;
using Codice.Utils;

namespace SecurityManager.License
{
    public static class DatabaseLicenseOperations
    {
        public static LicenseData Retrieve()
        {
            try
            {
                // Any failure in this block lands in the catch below and yields null. That
                // includes a database error, invalid Base64 text and a parse error.
                string base64licenseData = DatabaseInfoFactory.Get().GetLicenseFromRepositories();

                return LicenseReader.ReadLicenseData(
                    Convert.FromBase64String(base64licenseData),
                    !ServerConf.Get().IsFIPSCompliant());
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to retrieve license from database: {0}",
                    ex.Message);
                // The stack trace is logged at debug level only; the error line carries just the
                // message.
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        internal static void Store(byte[] licenseData)
        {
            try
            {
                // Stored as Base64 so that the bytes round-trip through Retrieve's
                // FromBase64String.
                DatabaseInfoFactory.Get().SaveLicenseToRepositories(
                    Convert.ToBase64String(licenseData));

                mLog.InfoFormat("The license was correctly stored in the database.");
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to update license in database: {0}",
                    ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        static readonly ILog mLog =
            LogManager.GetLogger("LicenseManager");
    }
}
