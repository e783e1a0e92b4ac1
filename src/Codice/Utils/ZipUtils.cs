using System.IO.Compression;

namespace Codice.Utils
{
    /// <summary>
    /// Packs the content of a folder into a zip file.
    /// </summary>
    public static class ZipUtils
    {
        public static void Zip(string zipFile, string folder)
        {
            ZipFile.CreateFromDirectory(folder, zipFile);
        }
    }
}
