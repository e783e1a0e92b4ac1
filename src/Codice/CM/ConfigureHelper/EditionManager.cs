/*
 * Exposes a single lazily created EditionManager whose allowed capability flags are fixed in its
 * constructor. Callers ask CheckCapability whether a given flag, or a combination of flags, is in
 * that fixed set.
 */
namespace Codice.CM.ConfigureHelper
{
    public class EditionManager
    {
        public static EditionManager Get()
        {
            if (mInstance == null)
                mInstance = new EditionManager();

            return mInstance;
        }

        /// <summary>
        /// Checks with a bit mask: the result is true only if every bit of the argument is in the
        /// allowed set, so a combination passes only when all its flags are allowed, and a zero
        /// value always passes.
        /// </summary>
        public bool CheckCapability(EnumEditionCapabilities capability)
        {
            return ((mAllowedCapabilities & capability) == capability);
        }

        static EditionManager mInstance;

        EnumEditionCapabilities mAllowedCapabilities;

        private EditionManager()
        {
            FixCapabilities();
        }

        /// <summary>
        /// Sets the permitted set once; no code here changes it after construction.
        /// </summary>
        private void FixCapabilities()
        {
            mAllowedCapabilities =
                EnumEditionCapabilities.OtherOS |
                EnumEditionCapabilities.Selector |
                EnumEditionCapabilities.UnlimitedUsers |
                EnumEditionCapabilities.Extensions |
                EnumEditionCapabilities.Permissions |
                EnumEditionCapabilities.MainBranches |
                EnumEditionCapabilities.FirebirdEmbedded |
                EnumEditionCapabilities.FirebirdNotEmbedded |
                EnumEditionCapabilities.Postgresql |
                EnumEditionCapabilities.SqlLite |
                EnumEditionCapabilities.SqlServer |
                EnumEditionCapabilities.Replication |
                EnumEditionCapabilities.MySql;
        }
    }
}
