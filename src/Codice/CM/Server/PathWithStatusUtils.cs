namespace Codice.CM.Server
{
    /// <summary>
    /// The line that tells a check-in trigger about one changed item: its two-letter status, the
    /// path, and a mark for directories and xlinks.
    /// </summary>
    internal static class PathWithStatusUtils
    {
        internal static string PathWithStatus(
            string status, string path, bool isDirectory, bool isXlinked)
        {
            string result = string.Format("{0} {1}", status, path);

            if (isDirectory)
                result += DIRECTORY_MARK;

            if (isXlinked)
                result += XLINK_MARK;

            return result;
        }

        const string DIRECTORY_MARK = " DIR";
        const string XLINK_MARK = " XLINK";
    }
}
