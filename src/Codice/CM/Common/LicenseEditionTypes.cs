/*
 * Maps a license's integer Edition field to the Edition enum and to a lowercase name. The Is
 * checks and GetEditionString(LicenseData) answer false or an empty string for a null license.
 * GetEditionType instead falls back to Team.
 */
namespace Codice.CM.Common
{
    public static class LicenseEditionTypes
    {
        public static bool IsTeamEdition(LicenseData license)
        {
            return license != null && license.Edition == (int)Edition.Team;
        }

        public static bool IsEnterpriseEdition(LicenseData license)
        {
            return license != null && license.Edition == (int)Edition.Enterprise;
        }

        public static bool IsCloudEdition(LicenseData license)
        {
            return license != null && license.Edition == (int)Edition.Cloud;
        }

        public static bool IsDvcsEdition(LicenseData license)
        {
            return license != null && license.Edition == (int)Edition.Dvcs;
        }

        public static string GetEditionString(LicenseData license)
        {
            if (license == null)
                return string.Empty;

            // Null is handled above, so only a real license reaches the enum-based overload.
            return GetEditionString(GetEditionType(license));
        }

        public static string GetEditionString(Edition edition)
        {
            switch (edition)
            {
                case Edition.Enterprise:
                    return TYPE_ENTERPRISE;
                case Edition.Team:
                    return TYPE_TEAM;
                case Edition.Cloud:
                    return TYPE_CLOUD;
                case Edition.Dvcs:
                    return TYPE_DVCS;
                default:
                    // Any Edition value without a named constant, including an undefined integer
                    // cast to Edition, yields an empty string.
                    return string.Empty;
            }
        }

        public static Edition GetEditionType(LicenseData license)
        {
            // Casting an int to an enum does not check that the value is defined, so the cast
            // itself does not throw. The catch fires when license is null, and Team is returned in
            // that case.
            try
            {
                return (Edition)license.Edition;
            }
            catch
            {
                return Edition.Team;
            }
        }

        /// <summary>
        /// Names returned by GetEditionString; changing them changes the strings callers receive.
        /// </summary>
        const string TYPE_TEAM = "team";
        const string TYPE_ENTERPRISE = "enterprise";
        const string TYPE_CLOUD = "cloud";
        const string TYPE_DVCS = "dvcs";
    }
}
