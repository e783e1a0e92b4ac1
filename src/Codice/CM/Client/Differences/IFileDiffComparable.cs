/*
 * Adds a Size property to IDiffComparable's element count.
 */
namespace Codice.CM.Client.Differences
{
    public interface IFileDiffComparable : IDiffComparable
    {
        int Size { get; }
    }
}
