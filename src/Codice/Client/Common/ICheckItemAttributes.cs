/*
 * Declares queries on a path for the file system: directory, symlink and binary checks, protection
 * bits and the file name. It also covers the directory separator and path combining.
 */
namespace Codice.Client.Common
{
    public interface ICheckItemAttributes
    {
        bool IsDirectory(string path);

        char GetDirectorySeparator();

        int GetItemFSProtection(string path, bool bIsDir);

        string PathCombine(string path1, string path2);

        string GetFileName(string path);

        bool IsBinary(string path, bool bUseFileTypePredictor);

        bool IsSymlink(string path);
    }
}
