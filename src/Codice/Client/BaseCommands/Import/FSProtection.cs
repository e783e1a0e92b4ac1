namespace Codice.Client.BaseCommands.Import
{
    public class FSProtection
    {
        /// <summary>
        /// Decimal st_mode values. For example, 33133 is octal 100755 and 40960 is octal 120000.
        /// </summary>
        public const int EXECUTABLE_FILE = 33133;
        public const int NON_EXECUTABLE_FILE = 33060;
        public const int NON_EXECUTABLE_GROUP_WRITABLE_FILE = 33204;
        public const int SYMLINK = 40960;
        public const int LINK = 57344;
    }

    internal class FSProtectionConverter
    {
        internal static string GetOctalStringFromDecimalValue(int fsprot, bool bIsSymlink)
        {
            // Symlink mode is checked first, so fsprot is ignored for links.
            if (bIsSymlink)
                return "120000";

            // it's a file
            if (IsExecutable(fsprot))
                return "100755";

            // non-executable file
            // 664 is not checked in fast import, so there's no point in checking it
            return "100644";
        }

        internal static bool IsExecutable(int fsprot)
        {
            if (fsprot == -1)
                return false;

            // any of the owner, group or other execute bits
            return IsSet(fsprot, 64) || IsSet(fsprot, 8) || IsSet(fsprot, 1);
        }

        internal static bool IsGroupWritable(int fsprot)
        {
            return fsprot == FSProtection.NON_EXECUTABLE_GROUP_WRITABLE_FILE;
        }

        internal static bool IsLink(int fsprot)
        {
            return fsprot == FSProtection.LINK;
        }

        static bool IsSet(int val, int valToCheck)
        {
            return ((val & valToCheck) == valToCheck);
        }
    }
}
