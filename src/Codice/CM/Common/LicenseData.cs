/*
 * Holds the fields of one license as a serializable record. GetLicenseData fills every field from
 * its arguments and stamps the current UTC time as the generation date. IsEnabled tests single
 * flags against the Features bit mask, and Clone returns a shallow copy.
 */
namespace Codice.CM.Common
{
    [System.Serializable]
    public class LicenseData
    {
        public int UserNumber;
        public EnumLicenseType LicenseType;
        public int Edition;
        public System.DateTime ExpirationDate;
        public int NumberOfDays;
        public string ClientName;
        public System.DateTime GenerationDate;
        /// <summary>
        /// Bit mask built from a Features value by GetLicenseData; IsEnabled tests flags against
        /// it.
        /// </summary>
        public long Features;
        public short FloatingLeaseTimeInMinutes;
        public short MajorVersionSupported;

        public bool IsEnabled(Features feature)
        {
            // True only when every bit of the flag is set: mask 0b0110 with flag 0b0010 gives
            // 0b0010, which equals the flag, so true. A flag whose value is zero always returns
            // true.
            return (this.Features & (long)feature) == (long)feature;
        }


        /// <summary>
        /// Create a license data.
        /// </summary>
        public static LicenseData GetLicenseData(
            int licenseId,
            string clientName,
            int numberOfDays,
            System.DateTime expirationDate,
            Features features,
            EnumLicenseType licenseType,
            Edition edition,
            int licensedUsers,
            short floatingTimeInMinutes,
            short majorVersionSupported)
        {
            LicenseData license = new LicenseData();

            // The license id is prefixed in brackets, so id 42 and client "Foo" give "[42]Foo".
            license.ClientName = string.Format("[{0}]{1}",
                licenseId,
                clientName);
            license.NumberOfDays = numberOfDays;
            license.ExpirationDate = expirationDate;
            license.GenerationDate = System.DateTime.UtcNow;
            license.Features = (long)features;
            license.LicenseType = licenseType;
            license.Edition = (int)edition;
            license.UserNumber = licensedUsers;
            license.FloatingLeaseTimeInMinutes = floatingTimeInMinutes;
            license.MajorVersionSupported = majorVersionSupported;
            return license;
        }


        public LicenseData Clone()
        {
            // Every field is a value type or a string, so the shallow copy shares nothing mutable
            // with the original.
            return (LicenseData)MemberwiseClone();
        }
    }
}
