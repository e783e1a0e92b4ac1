/*
 * Pairs a file extension with a comparison method, as the data kept alongside a view's diff icons.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public struct DiffIconsData
    {
        public string Extension;
        public ComparisonMethodTypes ComparisonMethod;

        public DiffIconsData(string extension, ComparisonMethodTypes comparisonMethod)
        {
            Extension = extension;
            ComparisonMethod = comparisonMethod;
        }
    }
}
