/*
 * Writes text to files, overwriting any existing content. The public overloads rewrite the text
 * line by line with a chosen line ending; the default is the platform newline with the default
 * encoding. The internal overload writes the text verbatim, after calling
 * SaveFileOperations.SetWritable on an existing file and defaulting a null encoding.
 */
using System;
using System.IO;
using System.Text;

using Codice.Client.Common;
using Codice.CM.Client.Differences.Graphic;

namespace Codice.CM.SemanticMerge
{
    public static class FileWriter
    {
        public static void WriteFile(string text, string @file)
        {
            WriteFile(text, @file, EncodingManager.DefaultEncoding, Environment.NewLine);
        }

        public static void WriteFile(
            string text, string @file, Encoding encoding, string endOfLine)
        {
            using (StringReader stringReader = new StringReader(text))
            using (StreamWriter streamWriter = new StreamWriter(@file, false, encoding))
            {
                streamWriter.NewLine = endOfLine;

                string line;
                // ReadLine splits on \r, \n and \r\n alike, so mixed endings all become endOfLine.
                // Every line, including the last one, is terminated, so "a\r\nb" is written as
                // "a", endOfLine, "b", endOfLine.
                while ((line = stringReader.ReadLine()) != null)
                {
                    streamWriter.WriteLine(line);
                }
            }
        }

        internal static void WriteFile(string text, string fileName, Encoding encoding)
        {
            if (File.Exists(fileName))
                SaveFileOperations.SetWritable(fileName);

            if (encoding == null)
                encoding = EncodingManager.DefaultEncoding;

            using (StreamWriter writer = new StreamWriter(fileName, false, encoding))
                writer.Write(text);
        }
    }
}
