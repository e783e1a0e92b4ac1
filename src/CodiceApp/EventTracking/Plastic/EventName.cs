/*
 * Assigns each tracked product event a fixed short code. The codes cover account and license
 * actions, downloads, diffs, conflicts, check-ins, reviews, support contact and feature use.
 */
namespace CodiceApp.EventTracking.Plastic
{
    /// <summary>
    /// Every member has an explicit value, so reordering members never shifts a code; the short
    /// base keeps values at or below 32767.
    /// </summary>
    public enum EventName : short
    {
        PlasticUnknown = 0,
        PlasticSignUp = 1,
        PlasticUserActivate = 2,
        PlasticLogin = 3,
        PlasticLogout = 4,
        PlasticUnityGetInstaller = 5,
        PlasticDownloadStart = 6,
        PlasticLicensePurchase = 7,
        PlasticLicensePay = 8,
        PlasticPendingEcheckPurchase = 9,
        PlasticTrialGenerate = 10,
        PlasticCloudUse = 11,
        PlasticLicenseCancel = 12,
        PlasticContentDownload = 13,
        PlasticLicenseCancelInvalidate = 14,
        /// <summary>
        /// Listed out of numeric order: 29 falls between 14 and 15 here, while 28 and 30 appear
        /// further down.
        /// </summary>
        PlasticDashboardRedirect = 29,
        PlasticTextFileDiff = 15,
        PlasticSemanticFileDiff = 16,
        PlasticImageDiff = 17,
        PlasticBinaryFileDiff = 18,
        PlasticSemanticMultifileDiff = 19,
        PlasticTextFileConflict = 20,
        PlasticBinaryFileConflict = 21,
        PlasticSemanticFileConflict = 22,
        PlasticDirectoryConflict = 23,
        PlasticConfigureIssueTracker = 24,
        PlasticCheckin = 25,
        PlasticCreateCodeReview = 26,
        PlasticDeleteChangeset = 27,
        PlasticWelcomeToolSelection = 28,
        PlasticContactSupport = 30,
        PlasticPing = 31,
        PlasticFeatureUse = 32
    }
}
