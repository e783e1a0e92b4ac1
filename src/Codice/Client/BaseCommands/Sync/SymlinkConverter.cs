/*
 * Rewrites a file's text in place from one encoding to the other, between ASCII and UTF-16.
 */
using System.IO;
using System.Text;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class SymlinkConverter
    {
        internal static void ConvertEncodingFromAsciiToUnicode(string path)
        {
            ConvertEncoding(path, Encoding.ASCII, UnicodeEncoding);
        }

        internal static void ConvertEncodingFromUnicodeToAscii(string path)
        {
            ConvertEncoding(path, Encoding.Unicode, Encoding.ASCII);
        }

        static void ConvertEncoding(string path, Encoding srcEncoding, Encoding dstEncoding)
        {
            File.WriteAllText(path, File.ReadAllText(path, srcEncoding), dstEncoding);
        }

        /// <summary>
        /// Little-endian UTF-16 without a byte order mark, used as the output when converting from
        /// ASCII.
        /// </summary>
        static UnicodeEncoding UnicodeEncoding = new UnicodeEncoding(false, false);
    }
}
