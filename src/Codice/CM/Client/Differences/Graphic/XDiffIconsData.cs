/*
 * Value type carrying the names of both sides, a file extension and the comparison method, kept
 * once in each MoveDrawingInfo alongside its list of icons.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public struct XDiffIconsData
    {
        public string LeftSymbolicName;
        public string RightSymbolicName;
        public string Extension;
        public ComparisonMethodTypes ComparisonMethod;

        /// <summary>
        /// Because this is a struct, it is copied on assignment, and default(XDiffIconsData) leaves
        /// all three strings null.
        /// </summary>
        public XDiffIconsData(
            string leftSymbolicName,
            string rightSymbolicName,
            string extension,
            ComparisonMethodTypes comparisonMethod)
        {
            LeftSymbolicName = leftSymbolicName;
            RightSymbolicName = rightSymbolicName;
            Extension = extension;
            ComparisonMethod = comparisonMethod;
        }
    }
}
