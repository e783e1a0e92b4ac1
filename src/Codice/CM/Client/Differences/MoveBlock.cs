namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// Lines that moved: where they were in the base and where they are in the compared text.
    /// </summary>
    public class MoveBlock
    {
        public DifferenceRange BaseRange { get; private set; }
        public DifferenceRange CompareRange { get; private set; }

        public MoveBlock(DifferenceRange baseRange, DifferenceRange compareRange)
        {
            BaseRange = baseRange;
            CompareRange = compareRange;
        }
    }
}
