/*
 * Keeps a list of the temporary file paths it creates or is given, so that one RemoveTmpFiles call
 * can delete them all.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync
{
    internal class TmpFiles
    {
        internal string GetTmpFile()
        {
            string resultLocation = TempPath.GetTempFilePathWithExtension(null);
            mTmpFiles.Add(resultLocation);

            return resultLocation;
        }

        internal void AddTmpFile(string path)
        {
            mTmpFiles.Add(path);
        }

        /// <summary>
        /// The suffix is ".pulled" followed by the extension of the file name; for example, ".txt"
        /// gives ".pulled.txt". If that suffix holds a character that is invalid in a file name,
        /// plain ".pulled" is used.
        /// </summary>
        internal string GetTmpFileWithExtension(string fileName)
        {
            string extension = EXTENSION + PathHelper.GetExtensionCmPath(fileName);
            if (extension.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                extension = EXTENSION;

            string resultLocation = TempPath.GetTempFilePathWithExtension(extension);
            mTmpFiles.Add(resultLocation);

            return resultLocation;
        }

        /// <summary>
        /// Deletion errors are swallowed per file, so one file that cannot be deleted does not stop
        /// the rest. The list is cleared either way, and failed paths are no longer tracked.
        /// </summary>
        internal void RemoveTmpFiles()
        {
            foreach (string tmpFile in mTmpFiles)
            {
                try
                {
                    File.Delete(tmpFile);
                }
                catch { }
            }

            mTmpFiles.Clear();
        }

        List<string> mTmpFiles = new List<string>();

        const string EXTENSION = ".pulled";
    }
}
