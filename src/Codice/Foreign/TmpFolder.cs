/*
 * Deletes a folder tree recursively, setting each file's attributes to Normal first so read-only
 * files can be removed.
 */
using System.IO;

namespace Codice.Foreign
{
    public class TmpFolder
    {
        public static void DeleteFolder(string tmpFolderPath)
        {
            // Any failure is swallowed, leaving in place whatever was not yet deleted.
            try
            {
                if (!Directory.Exists(tmpFolderPath))
                    return;

                string[] files = Directory.GetFiles(tmpFolderPath);

                foreach (string file in files)
                {
                    // GetFiles already returns paths that include tmpFolderPath, so when that
                    // folder is absolute Path.Combine returns them unchanged.
                    string filePath = Path.Combine(tmpFolderPath, file);
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }

                string[] dirs = Directory.GetDirectories(tmpFolderPath);
                foreach (string dir in dirs)
                {
                    string dirPath = Path.Combine(tmpFolderPath, dir);
                    DeleteFolder(dirPath);
                }

                Directory.Delete(tmpFolderPath);
            }
            catch {}
        }
    }
}
