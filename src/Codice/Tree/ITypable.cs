/*
 * Exposes a read-only type name as a string.
 */
namespace Codice.Tree
{
    public interface ITypable
    {
        string Type { get; }
    }
}
