namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// A run of differences on consecutive base lines, with the base and compare line ranges it
    /// covers; a position is -1 when the block has none on that side.
    /// </summary>
    public class DifferencesBlock
    {
        public DiffCollection Differences { get; set; }

        public int InitialBasePosition { get; set; }
        public int EndBasePosition { get; set; }
        public int InitialComparePosition { get; set; }
        public int EndComparePosition { get; set; }

        public DifferencesBlock()
        {
            Differences = new DiffCollection();
            InitialBasePosition = -1;
            EndBasePosition = -1;
            InitialComparePosition = -1;
            EndComparePosition = -1;
        }
    }
}
