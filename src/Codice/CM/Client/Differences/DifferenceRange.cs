namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// A range of lines, both ends included.
    /// </summary>
    public class DifferenceRange
    {
        public int StartLine { get; private set; }
        public int EndLine { get; private set; }

        public DifferenceRange(int startLine, int endLine)
        {
            StartLine = startLine;
            EndLine = endLine;
        }
    }
}
