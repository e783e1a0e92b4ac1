using System.IO;
using System.IO.Compression;

namespace Codice.Utils
{
    /// <summary>
    /// Zip archive helpers.
    /// </summary>
    public static class ZipUtils
    {
        /// <summary>
        /// Writes the contents of folderPath to a new zip at zipFilePath, replacing it if it exists.
        /// </summary>
        public static void Zip(string zipFilePath, string folderPath)
        {
            if (File.Exists(zipFilePath))
                File.Delete(zipFilePath);

            ZipFile.CreateFromDirectory(folderPath, zipFilePath);
        }
    }
}
