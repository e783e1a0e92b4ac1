/*
 * An indexed sequence of elements that a diff compares, plus an equality check against another
 * comparable.
 */
namespace Codice.CM.Client.Differences
{
    public interface IDiffComparable
    {
        int NumElements { get; }
        object GetElement(int index);
        bool Equals(IDiffComparable file);
    }
}
