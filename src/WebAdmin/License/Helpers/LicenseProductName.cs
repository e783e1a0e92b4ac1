/*
 * Maps an Edition to its display name. Enterprise, Team and Cloud have names, and any other value
 * yields an empty string.
 */
using Codice.CM.Common;

namespace WebAdmin.License.Helpers
{
    public static class LicenseProductName
    {
        public static string GetProductName(Edition edition)
        {
            switch (edition)
            {
                case Edition.Enterprise:
                    return "Enterprise Edition";
                case Edition.Team:
                    return "Team Edition";
                case Edition.Cloud:
                    return "Cloud Edition";
                default:
                    return string.Empty;
            }
        }
    }
}
