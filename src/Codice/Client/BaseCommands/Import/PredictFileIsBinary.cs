/*
 * Decides whether a path is binary from a fixed extension table, optionally reading the content
 * when the extension is not listed.
 */
using System;

namespace Codice.Client.BaseCommands.Import
{
    internal static class PredictFileIsBinary
    {
        /// <summary>
        /// Unknown extensions count as binary here.
        /// </summary>
        internal static bool CheckFromExtension(string fullPath)
        {
            FileType fileType = WellKnownFileTypes.GetFileType(GetExtension(fullPath));

            return fileType != FileType.Text;
        }

        internal static bool CheckWithPrediction(string fullPath, string contentPath)
        {
            FileType fileType = WellKnownFileTypes.GetFileType(GetExtension(fullPath));

            if (fileType == FileType.Text)
                return false;

            if (fileType == FileType.Binary)
                return true;

            // An unknown extension with no content file to read counts as binary.
            if (string.IsNullOrEmpty(contentPath))
                return true;

            return FileTypePredictor.IsBinary(contentPath);
        }

        static string GetExtension(string path)
        {
            // The extension runs from the last dot to the end, dot included, to match the table
            // keys; a path with no dot gives an empty string.
            int index = path.LastIndexOf(".");

            if (index == -1)
                return string.Empty;

            return path.Substring(index);
        }
    }
}
