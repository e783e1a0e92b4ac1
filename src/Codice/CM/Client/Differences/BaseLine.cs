using System.Text;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// A line's text and the comparison method it is compared with. The method's ignored
    /// characters (end of line, spaces and tabs) are left out of the comparable content.
    /// </summary>
    public abstract class BaseLine
    {
        public const char LF = '\n';
        public const char CR = '\r';

        public string Content
        {
            get { return mContent; }
        }

        protected BaseLine(string content, ComparisonMethodTypes comparisonMethod)
        {
            mContent = content;
            mComparisonMethod = comparisonMethod;
        }

        public override string ToString()
        {
            return mContent;
        }

        /// <summary>
        /// The content without the characters the method ignores, wherever they are in the line.
        /// </summary>
        public static string CalculateComparableContent(
            string content, ComparisonMethodTypes comparisonMethod)
        {
            char[] charsToStrip = mCharsToStrip[(int)comparisonMethod];

            if (content == null || charsToStrip.Length == 0)
                return content;

            if (content.IndexOfAny(charsToStrip) == -1)
                return content;

            StringBuilder result = new StringBuilder(content.Length);

            foreach (char c in content)
            {
                if (System.Array.IndexOf(charsToStrip, c) != -1)
                    continue;

                result.Append(c);
            }

            return result.ToString();
        }

        /// <summary>
        /// One byte per char, the inverse of reading a line with no encoding.
        /// </summary>
        protected static byte[] GetRawBytes(string content)
        {
            byte[] result = new byte[content.Length];

            for (int i = 0; i < content.Length; i++)
                result[i] = (byte)content[i];

            return result;
        }

        protected string mContent;
        protected ComparisonMethodTypes mComparisonMethod;

        /// <summary>
        /// Ignored characters per comparison method, indexed by the method's value.
        /// </summary>
        protected static readonly char[][] mCharsToStrip = new char[][]
        {
            new char[] { CR, LF },
            new char[] { ' ', '\t' },
            new char[] { ' ', '\t', CR, LF },
            new char[] { }
        };
    }
}
