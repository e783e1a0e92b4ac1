using System;
using System.IO;

namespace Codice.Utils
{
    /// <summary>
    /// The folder for temporary files: the configured one (see SetTempPathSetting) when it is
    /// set, the system one otherwise. Paths end with a directory separator.
    /// </summary>
    public static class TempPath
    {
        /// <summary>
        /// The setting is read on every call, so a reloaded configuration is taken at once.
        /// </summary>
        public static void SetTempPathSetting(Func<string> tempPathSetting)
        {
            mTempPathSetting = tempPathSetting;
        }

        public static string GetTempPath()
        {
            string result = null;

            if (mTempPathSetting != null)
                result = mTempPathSetting();

            if (string.IsNullOrEmpty(result))
                return Path.GetTempPath();

            if (!Directory.Exists(result))
                Directory.CreateDirectory(result);

            if (!result.EndsWith(Path.DirectorySeparatorChar.ToString()))
                result += Path.DirectorySeparatorChar;

            return result;
        }

        /// <summary>
        /// A new unique path in the temp folder; the file is not created.
        /// </summary>
        public static string GetTempFilePath()
        {
            return Path.Combine(GetTempPath(), Guid.NewGuid().ToString());
        }

        /// <summary>
        /// The extension includes its dot (".txt"); null gives no extension.
        /// </summary>
        public static string GetTempFilePathWithExtension(string extension)
        {
            return GetTempFilePath() + extension;
        }

        static Func<string> mTempPathSetting;
    }
}
