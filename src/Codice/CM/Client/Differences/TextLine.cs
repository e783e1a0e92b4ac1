/*
 * Represents one line of a text file for diffing. It is built from a string, or from a byte slice
 * decoded with the given encoding, or one byte per char when the encoding is null. Equality
 * compares cached hashes of the content normalized by the line's comparison method through the
 * base class, and changing the method resets that cache. GetRawContent turns the line back into
 * bytes, appending a chosen end of line and optionally the encoding's preamble.
 */
using System;
using System.Text;

using Codice.Utils;

namespace Codice.CM.Client.Differences
{
    public class TextLine : BaseLine, IDiffLine
    {
        public TextLine(string content) :
            this(content, ComparisonMethodTypes.NotIgnore, null) { }

        public TextLine(byte[] binaryContent, int length,
            ComparisonMethodTypes comparisonMethod,
            System.Text.Encoding encoding)
            : this(GetContent(binaryContent, length, encoding),
                 comparisonMethod,
                 encoding) { }

        public TextLine(string content, ComparisonMethodTypes comparisonMethod,
            System.Text.Encoding encoding)
            : base(content, comparisonMethod)
        {
            mEncoding = encoding;
        }

        /// <summary>
        /// True when the text has at least three characters and the first two are both char 255.
        /// </summary>
        public bool IsDeleted
        {
            get
            {
                if (Content.Length > 2 &&
                    Content[0] == 255 &&
                    Content[1] == 255)
                    return true;

                return false;
            }
        }

        public override int GetHashCode()
        {
            return Content.GetHashCode();
        }

        public static bool HasEol(string line)
        {
            if (line.Length == 0)
                return false;

            char lastChar = line[line.Length - 1];

            return (lastChar == '\r' || lastChar == '\n');
        }

        /// <summary>
        /// Returns the trailing terminator: "x\r\n" gives "\r\n", "x\r" gives "\r", "x\n" gives
        /// "\n", and "x" or "" gives an empty string.
        /// </summary>
        public static string GetEolFromString(string line)
        {
            if (line.Length == 0)
                return string.Empty;

            char lastChar = line[line.Length - 1];

            if (lastChar == '\r')
                return "\r";

            if (lastChar != '\n')
                return string.Empty;

            if (line.Length > 1 &&
                line[line.Length-2] == '\r')
                return "\r\n";

            return "\n";
        }

        static string GetContent(byte[] binaryContent, int length, System.Text.Encoding encoding)
        {
            if (encoding != null)
                return encoding.GetString(binaryContent, 0, length);

            return GetRawString(binaryContent, 0, length);
        }

        /// <summary>
        /// Widens each byte to the char with the same code, 0 to 255, so every byte maps to exactly
        /// one char.
        /// </summary>
        static string GetRawString(byte[] target, int start, int len)
        {
            char[] data = new char[len];

            for (int i = 0; i < len; i++)
                data[i] = (char)target[start + i];

            return new string(data, 0, len);
        }

        /// <summary>
        /// Appends forcedEol to the content before encoding. With no encoding the bytes come from
        /// GetRawBytes; otherwise they come from the encoding, with the preamble prepended only on
        /// request.
        /// </summary>
        public byte[] GetRawContent(bool includeEncodingPreamble, string forcedEol)
        {
            string content = mContent + forcedEol;

            if (mEncoding == null)
                return GetRawBytes(content);

            return GetPreambledContent(content, includeEncodingPreamble);
        }

        /// <summary>
        /// Setting -1 makes the next Equals recompute the hash under the new method.
        /// </summary>
        public void SetComparisonMethodType(ComparisonMethodTypes comparisonMethod)
        {
            mComparisonMethod = comparisonMethod;
            mComparisonHashCode = -1;
        }

        /// <summary>
        /// Compares only the cached normalized hashes of both lines; an object that is not a
        /// TextLine is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            TextLine sourceLine = obj as TextLine;

            if (sourceLine == null)
                return false;

            return GetComparisonHashCode() == sourceLine.GetComparisonHashCode();
        }

        public void CachePrecalculatedWords(LineComparable lineByWords)
        {
            mPrecalculatedWords = lineByWords;
        }

        public LineComparable GetPrecalculatedWords()
        {
            return mPrecalculatedWords;
        }

        public void CleanPrecalculatedWords()
        {
            mPrecalculatedWords = null;
        }

        internal void SetEncoding(System.Text.Encoding encoding)
        {
            mEncoding = encoding;
        }

        internal System.Text.Encoding GetEncoding()
        {
            return mEncoding;
        }

        internal ComparisonMethodTypes GetComparisonMethod()
        {
            return mComparisonMethod;
        }

        byte[] GetPreambledContent(string content, bool includePreamble)
        {
            byte[] encodedContent = mEncoding.GetBytes(content);

            if (!includePreamble)
                return encodedContent;

            // For an encoding with no preamble, the array is empty and the encoded bytes are
            // returned as they are. For UTF-8 with a BOM, the result is three bytes longer.
            byte[] preamble = mEncoding.GetPreamble();

            if (preamble.Length == 0)
                return encodedContent;

            byte[] preambledContent = new byte[encodedContent.Length + preamble.Length];

            preamble.CopyTo(preambledContent, 0);
            encodedContent.CopyTo(preambledContent, preamble.Length);

            return preambledContent;
        }

        int GetComparisonHashCode()
        {
            // -1 marks an uncomputed hash; a real hash of -1 is simply recomputed on each call.
            if (mComparisonHashCode == -1)
                mComparisonHashCode = CalculateComparableContent(
                    this.Content, mComparisonMethod).GetHashCode();

            return mComparisonHashCode;
        }

        int mComparisonHashCode = -1;
        System.Text.Encoding mEncoding;
        LineComparable mPrecalculatedWords;
    }
}
