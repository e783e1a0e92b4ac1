/*
 * Counts lines in a string, treating "\r\n", a lone "\r" and a lone "\n" each as one break. Null
 * gives 0, "" gives 1, and "a\r\nb\n" gives 3.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public static class LineCount
    {
        public static int GetLineCount(string input)
        {
            int count = 1;

            if (input == null)
                return 0;

            for (int i = 0, length = input.Length; i != length; ++i)
            {
                char c = input[i];

                if (c == '\n')
                {
                    count++;
                }
                else if (c == '\r')
                {
                    count++;

                    // Skipping the "\n" after "\r" keeps a "\r\n" break from counting twice.
                    if (i + 1 != length && input[i + 1] == '\n')
                        i++;
                }
            }
            return count;
        }
    }
}
