/*
 * Detects which line ending a text uses from its first line break, falling back to the platform
 * newline when the text has none.
 */
namespace Codice.CM.SemanticMerge
{
    internal class EndOfLineFinder
    {
        internal static string GetEndOfLineFromContent(string text)
        {
            string firstEndOfLine = GetFirstEndOfLine(text);
            return firstEndOfLine ?? System.Environment.NewLine;
        }

        static string GetFirstEndOfLine(string text)
        {
            // Only the first break decides: "a\r\nb\nc" gives "\r\n", "a\rb" gives a lone "\r",
            // and text without any break, including empty text, yields null.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == EOL_N)
                    return EOL_N.ToString();
                if (c != EOL_R)
                    continue;

                if (i + 1 < text.Length && text[i + 1] == EOL_N)
                    return EOL_RN;

                return EOL_R.ToString();
            }

            return null;
        }

        const string EOL_RN = "\r\n";
        const char EOL_R = '\r';
        const char EOL_N = '\n';
    }
}
