/*
 * Reads, writes and deletes the server's license file and license token file, both kept in the
 * folder returned by ServerPath.Get(). GetLicenseFromFile returns a fixed in-memory license when
 * unit testing is configured. Otherwise it hands the file to LicenseReader, and it returns null
 * when no file exists. IsAutoRenewalEnabled reports whether the token read by GetLicenseToken is
 * present. A remotely disabled license is recognised by one particular combination of field
 * values.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.License;

namespace Codice.CM.Server
{
    public class LicenseHelper
    {
        /// <summary>
        /// Builds the unit-test license without touching disk: unlimited type, edition 1, ten users
        /// and major version 99.
        /// </summary>
        public static LicenseData LoadTestingLicense()
        {
            LicenseData licenseData = new LicenseData();

            licenseData.ClientName = "Codice Software nunit testing";
            licenseData.LicenseType = EnumLicenseType.eltUnlimited;
            licenseData.Edition = 1;
            licenseData.UserNumber = 10;
            licenseData.MajorVersionSupported = 99;

            return licenseData;
        }

        public static void WriteLicenseFile(byte[] licenseData)
        {
            string licensePath = Path.Combine(
                ServerPath.Get(), LicenseHelper.LICENSE_FILE);

            File.WriteAllBytes(licensePath, licenseData);
        }

        public static string GetLicenseToken()
        {
            string tokenPath = Path.Combine(ServerPath.Get(), LICENSE_TOKEN_FILE);

            // Returns null both when the token file is absent and when reading it throws; the
            // error is logged rather than rethrown, so callers see only a missing token.
            if (!File.Exists(tokenPath))
                return null;

            try
            {
                // Trim strips surrounding whitespace such as a trailing newline, so the returned
                // token has no padding even if the file has some.
                return File.ReadAllText(tokenPath).Trim();
            }
            catch (System.Exception ex)
            {
                mLog.FatalFormat("Can't read license token file: {0}", ex.Message);
                mLog.DebugFormat("Stack trace: {0}{1}", System.Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        public static void WriteLicenseToken(string token)
        {
            string tokenPath = Path.Combine(ServerPath.Get(), LICENSE_TOKEN_FILE);
            File.WriteAllText(tokenPath, token);
        }

        public static Codice.CM.Common.LicenseData GetLicenseFromFile()
        {
            if (ServerConf.UnitTesting)
                return LoadTestingLicense();

            string licensePath = Path.Combine(
                ServerPath.Get(), LicenseHelper.LICENSE_FILE);

            if (File.Exists(licensePath))
            {
                // The second argument is the inverse of the FIPS setting: it is true on a non-FIPS
                // server and false on a FIPS-compliant one.
                LicenseData licenseData = LicenseReader.ReadLicenseData(
                    licensePath, !ServerConf.Get().IsFIPSCompliant());

                return licenseData;
            }

            return null;
        }

        public static void DeleteLicenseFile()
        {
            var licensePath = Path.Combine(ServerPath.Get(), LICENSE_FILE);
            if (File.Exists(licensePath))
                File.Delete(licensePath);
        }

        public static void DeleteLicenseToken()
        {
            var tokenPath = Path.Combine(ServerPath.Get(), LICENSE_TOKEN_FILE);
            if (File.Exists(tokenPath))
                File.Delete(tokenPath);
        }

        public static void SaveLicenseToFile(byte[] licenseData)
        {
            string licensePath = Path.Combine(
                ServerPath.Get(), LicenseHelper.LICENSE_FILE);

            File.WriteAllBytes(licensePath, licenseData);
        }

        public static bool IsAutoRenewalEnabled()
        {
            // Auto-renewal counts as enabled only when the token file exists, can be read and
            // holds something besides whitespace.
            return !string.IsNullOrEmpty(GetLicenseToken());
        }

        public static byte[] BuildRemotelyDisabledLicenseData()
        {
            // Decodes a fixed Base64 payload into bytes; each call returns a new array.
            return Convert.FromBase64String(
                "UlTvm3nR6rbYA8Yiqz0cfYij4MBCus09zNAzkk7QeESJdgB/pSx+wwXZ1rkpAMOK7Zt4pb0+9ijWXbiiEIkaJIgyaxUSRI6+qisIgeUj9/0ha1fqCMMYNUXDzU/8FWQI+9q7WnJnhOXleEG8ridOy2KvjSW7f9J6Lr0MZ56Nj93giPPyFzFmtnUVGaEPDdCalGkHyrc7QLOWAK3PioHDjr5XTJLEENPcX7wkmaoJ7ALKCXhtHgTe4Y/+VB5hqbNzDL+5ieh1hHY0e52NHkTh8csDfrJoM8vcVp76lK0gkL6EbXwurtQuH4N2sUX1X693CqfiVA22/UXlZIX0bLVjBhQUAIgtOSPIaVh/UcbXn2OUfJWr7JGbau5Wld9imy2n8AVqfOVUUAgIdFUWBrGJXYvOpYtcxH8bxjMssXMeJgcBRlp5qkfu99GKc6BGblyAqpz1zRMdxhInJTdxBKKjS3bTFIhvunHhduttBJ8Zx7EPU9t2gJDCY/UUrqlJrZJF+OI+drFzhkMAJ+MaZHDVGqEgQkHP51SDuvK0RtqA1Qgw0HkyJjFm/sgRqwBjLmkHg2JFL6Lbmj770rRCx18mXxhn7bBCct4w8PGS8fAwD7hm5mFFD/31NoKGy6ZPaYzggkB2DKNFF1sT9Uxt1oOXB5azn4CkC9Xm");
        }

        public static bool IsRemotelyDisabledLicense(Codice.CM.Common.LicenseData license)
        {
            // Matches a license whose type is limited days and that has zero users, zero days and
            // an empty client name; a null license returns false.
            if (license == null)
                return false;

            return license.LicenseType == EnumLicenseType.eltLimitedDays &&
                license.UserNumber == 0 &&
                license.NumberOfDays == 0 &&
                license.ClientName == string.Empty;
        }

        public static string LICENSE_TOKEN_FILE = "plasticd.token.lic";
        public static string LICENSE_FILE = "plasticd.lic";
        public static string CRIPT_ALGORITM = "3DES";

        static readonly ILog mLog = LogManager.GetLogger("LicenseManager");
    }
}
