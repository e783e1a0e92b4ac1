/*
 * Git file-mode strings for directories, regular, executable and group-writable files, symlinks
 * and gitlinks (160000). DIRECTORY_REDUCED drops the leading zero; TreeBuilder writes that form
 * into tree objects.
 */
namespace Codice.Foreign
{
    public class GitFsProtections
    {
        public const string DIRECTORY = "040000";

        public const string NON_EXECUTABLE_FILE = "100644";
        public const string EXECUTABLE_FILE = "100755";

        public const string SYMLINK = "120000";
        public const string LINK = "160000";

        public const string NON_EXECUTABLE_GROUP_WRITABLE_FILE = "100664";

        internal const string DIRECTORY_REDUCED = "40000";
    }
}
