/*
 * Writes text back to disk line by line from LineRange offsets, optionally dropping some lines,
 * after clearing a read-only attribute on the target. SaveAs copies each kept range's characters,
 * including its terminator, straight from fileContent, so each line keeps the ending it has in the
 * text.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.Client.Common;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class SaveFileOperations
    {
        /// <summary>
        /// Does nothing for a missing or writable file. Otherwise it resets all attributes to
        /// Normal, not only the read-only flag.
        /// </summary>
        public static void SetWritable(string file)
        {
            if (!File.Exists(file) || !IsReadOnly(file))
                return;

            File.SetAttributes(file, FileAttributes.Normal);
        }

        public static void SaveAs(
            string fileName,
            string fileContent,
            Encoding encoding,
            List<LineRange> ranges)
        {
            SaveAs(fileName, fileContent, encoding, ranges, new List<int>());
        }

        public static void SaveAs(
            string fileName,
            string fileContent,
            Encoding encoding,
            List<LineRange> ranges,
            List<int> removedLines)
        {
            SetWritable(fileName);

            Encoding saveEncoding = encoding != null ? encoding : EncodingManager.DefaultEncoding;

            using (StreamWriter writer = new StreamWriter(fileName,
                false, saveEncoding))
            {
                for (int i = 0; i < ranges.Count; i++)
                {
                    if (removedLines.Contains(i))
                        continue;

                    WriteRange(writer, fileContent, ranges[i]);
                }
            }
        }

        static void WriteRange(
            StreamWriter writer,
            string content,
            LineRange range)
        {
            // Writes from StartOffset up to, but not including, EndOffsetIncludingLineTerminator,
            // so the terminator is included. The last range from GetLineRanges, whose end offsets
            // both equal the text length, writes only its content.
            for (int i = range.StartOffset; i < range.EndOffsetIncludingLineTerminator; i++)
            {
                writer.Write(content[i]);
            }
        }

        static bool IsReadOnly(string itemFullPath)
        {
            bool bIsReadOnly = ((File.GetAttributes(itemFullPath) & FileAttributes.ReadOnly)
                            == FileAttributes.ReadOnly);

            return bIsReadOnly;
        }
    }
}
