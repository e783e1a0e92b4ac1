/*
 * Shows and changes the server license inside an authorized MVC area. Index builds a LicenseModel
 * from the stored license, the token file and the current time, then picks a trial or a regular
 * view. The POST actions write or delete plasticd.lic and plasticd.token.lic in the server folder,
 * then redirect to Index. LicenseConfiguration does the file work and the model mapping. Only
 * ChangeLicenseToken, given a non-empty token, reloads the license manager.
 */
using System;
using System.IO;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.License.Models;

using Codice.CM.ConfigureLoader;
using Codice.CM.Common;
using Codice.CM.Server;

using SecurityManager.License;

namespace WebAdmin.License.Controllers
{
    [Authorize]
    [Area("License")]
    public class LicenseController : Controller
    {
        public IActionResult Index()
        {
            LicenseModel licenseModel = LicenseConfiguration.Load(
                StoredLicenseRetriever.GetStoredLicense(),
                LicenseFiles.GetLicenseTokenFilePath(),
                DateTime.Now);

            // Either trial flag selects the TrialLicense view. A null stored license leaves both
            // flags false, so it falls through to the License view.
            if (licenseModel.IsTrialLicense ||
                licenseModel.IsExtendedTrialLicense)
                return View("TrialLicense", licenseModel);

            return View("License", licenseModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult ChangeLicenseToken(string licenseToken)
        {
            // An empty token only clears the token file; the license file stays and the license
            // manager is not reloaded.
            if (string.IsNullOrEmpty(licenseToken))
            {
                LicenseConfiguration.DeleteLicenseToken(
                    LicenseFiles.GetLicenseTokenFilePath());

                return this.RedirectToAction("Index");
            }

            LicenseConfiguration.SaveLicenseToken(
                LicenseFiles.GetLicenseTokenFilePath(), licenseToken);

            // The license file is removed after the token is saved and before Reload, so the
            // reload runs with no previous license file on disk.
            LicenseConfiguration.DeleteLicenseFile(
                LicenseFiles.GetLicenseFilePath());

            LicenseManagerFactory.Get().Reload();

            return this.RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult UploadLicense(IFormFile file)
        {
            if (file == null)
                return this.RedirectToAction("Index");

            // FileMode.Create truncates any existing license file, and FileShare.ReadWrite lets
            // other readers and writers open it while the upload is copied.
            using (FileStream dest = new FileStream(
                LicenseFiles.GetLicenseFilePath(),
                FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                file.CopyTo(dest);
            }

            return this.RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SwitchToEnterpriseEdition()
        {
            // Overwrites the license file with the built-in enterprise data; this action does not
            // reload the license manager.
            System.IO.File.WriteAllBytes(
                LicenseFiles.GetLicenseFilePath(),
                BuiltInTrialLicense.GetEnterpriseLicenseData());

            return this.RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SwitchToTeamEdition()
        {
            // Same as the enterprise switch, but writes the built-in team data.
            System.IO.File.WriteAllBytes(
                LicenseFiles.GetLicenseFilePath(),
                BuiltInTrialLicense.GetTeamLicenseData());

            return this.RedirectToAction("Index");
        }
    }

    public static class LicenseConfiguration
    {
        public static LicenseModel Load(LicenseData licenseData, string tokenFile, DateTime now)
        {
            LicenseModel licenseModel = new LicenseModel();

            // With no license data the model keeps its defaults: flags false, counts zero and
            // strings null, and the token file is not read.
            if (licenseData == null)
                return licenseModel;

            licenseModel.IsTrialLicense = LicenseDataReader.IsBuiltinLicense(licenseData);
            licenseModel.IsExtendedTrialLicense = LicenseDataReader.IsExtendedTrialLicense(licenseData);
            licenseModel.IsExpired = LicenseDataReader.IsExpiredLicense(licenseData, now);
            // The raw number is cast straight to Edition, so an unknown number gives an unnamed
            // value, which GetProductName turns into an empty string.
            licenseModel.Product = (Edition)licenseData.Edition;
            licenseModel.LicensedTo = LicenseDataReader.GetLicensedTo(licenseData.ClientName);
            licenseModel.LicensedUsers = licenseData.UserNumber;
            licenseModel.LicenseType = GetLicenseType(licenseData);
            licenseModel.ExpirationDate = licenseData.ExpirationDate;
            licenseModel.LicenseToken = GetLicenseToken(tokenFile);
            licenseModel.DurationInDays = LicenseDataReader.GetDays(licenseData);
            licenseModel.RemainingDays = LicenseDataReader.GetRemainingDays(licenseData, now);

            return licenseModel;
        }

        internal static void SaveLicenseToken(string tokenFile, string token)
        {
            if (string.IsNullOrEmpty(token) &&
                File.Exists(tokenFile))
                File.Delete(tokenFile);

            File.WriteAllText(tokenFile, token);
        }

        internal static void DeleteLicenseFile(string licenseFile)
        {
            DeleteFileIsExists(licenseFile);
        }

        internal static void DeleteLicenseToken(string tokenFile)
        {
            DeleteFileIsExists(tokenFile);
        }

        private static LicenseType GetLicenseType(
            LicenseData licenseData)
        {
            // Only a raw value of 0 counts as perpetual; every other value is reported as
            // subscription.
            if ((int)licenseData.LicenseType == 0)
                return LicenseType.Perpetual;

            return LicenseType.Subscription;
        }

        private static string GetLicenseToken(string tokenFile)
        {
            if (!File.Exists(tokenFile))
                return string.Empty;

            // Surrounding whitespace and line breaks are trimmed. A missing file yields an empty
            // string rather than null.
            return File.ReadAllText(tokenFile).Trim();
        }

        private static void DeleteFileIsExists(string file)
        {
            // A missing file is a no-op, so deleting twice is harmless.
            if (!File.Exists(file))
                return;

            File.Delete(file);
        }
    }

    static class LicenseFiles
    {
        internal static string GetLicenseFilePath()
        {
            return Path.Combine(ServerPath.Get(), "plasticd.lic");
        }

        internal static string GetLicenseTokenFilePath()
        {
            return Path.Combine(ServerPath.Get(), "plasticd.token.lic");
        }
    }
}
