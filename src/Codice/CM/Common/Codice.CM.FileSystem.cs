/*
 * Splits workspace paths into parent directory and name with a caller-chosen separator, treating a
 * drive root such as "C:" specially.
 */
namespace Codice.CM.Common
{
    public class WorkspaceRevisionPath
    {
        public static string GetParentDirectory(string path, char directorySeparator)
        {
            if (path == string.Empty)
                return path;

            if (path == directorySeparator.ToString())
                return path;

            int idxFound = path.LastIndexOf(directorySeparator);

            if (idxFound == -1)
                return string.Empty;

            if (idxFound == 0)
                return directorySeparator.ToString();

            string result = path.Substring(0, idxFound);

            // Keeps a drive root as a directory: for "C:\dir" with separator '\' the cut gives
            // "C:", which becomes "C:\".
            if (result.Length == 2 && result[1] == ':')
                result += directorySeparator;

            return result;
        }

        public static string GetName(string parentPath, string fullPath, char directorySeparator)
        {
            // A drive root like "C:\" loses its trailing backslash so the +1 below skips the
            // separator: parent "C:\" and full "C:\dir" give "dir".
            if (parentPath.Length == 3 && parentPath[2] == '\\')
                parentPath = parentPath.Substring(0, parentPath.Length - 1);

            // The root is the leading character, so only it is skipped: parent "/" and full "/a"
            // give "a".
            if (parentPath == directorySeparator.ToString())
                return fullPath.Substring(1, fullPath.Length - 1);

            return fullPath.Substring(parentPath.Length + 1, fullPath.Length - parentPath.Length - 1);
        }
    }
}
