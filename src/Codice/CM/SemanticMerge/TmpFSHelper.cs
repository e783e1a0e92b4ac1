/*
 * Builds unique temp file paths and deletes temp files without throwing. A path is a new GUID plus
 * an extension, ".txt" when none is given. It goes in a given location or in the temp folder read
 * once at class initialization.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    public static class TmpFSHelper
    {
        public static string GetTmpFilePathWithExtension(string extension)
        {
            return GetTmpFilePathWithExtensionInLocation(extension, mTmpFolder);
        }

        public static void DeleteTmpFiles(List<string> tmpFiles)
        {
            // Each file is tried on its own, so one failed delete does not stop the rest; a null
            // list throws.
            foreach (string tmpFile in tmpFiles)
                DeleteTmpFile(tmpFile);
        }

        public static void DeleteTmpFile(string tmpFile)
        {
            // A null path is ignored.
            if (tmpFile == null)
                return;

            try
            {
                // Any failure from the existence check or the delete is swallowed by the catch
                // below.
                if (!File.Exists(tmpFile))
                    return;

                File.Delete(tmpFile);
            }
            catch
            {
                //if it can't be deleted, we can't do anything about it.
                //sure it will be deleted in a near future as it is a tmp file.
            }
        }

        public static string GetTmpFilePath()
        {
            // The empty extension becomes ".txt" in GetTmpFileNameWithExtension.
            return GetTmpFilePathWithExtension(string.Empty);
        }

        internal static string GetTmpFilePathWithExtensionInLocation(
            string extension,
            string location)
        {
            // A null location falls back to the shared temp folder.
            if (location == null)
                location = mTmpFolder;

            return Path.Combine(
                location,
                GetTmpFileNameWithExtension(extension));
        }

        static string GetTmpFileNameWithExtension(string extension)
        {
            string guid = Guid.NewGuid().ToString();

            // Example: null or "" gives "<guid>.txt" and ".cs" gives "<guid>.cs". The extension is
            // appended as is, so it must carry its own dot.
            if (string.IsNullOrEmpty(extension))
                extension = ".txt";

            return guid + extension;
        }

        /// <summary>
        /// Read once during static initialization and shared by every call.
        /// </summary>
        static string mTmpFolder =
            Codice.Utils.TempPath.GetTempPath();
    }
}
