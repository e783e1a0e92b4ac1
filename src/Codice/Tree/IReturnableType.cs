/*
 * Exposes a read-only return type name as a string.
 */
namespace Codice.Tree
{
    public interface IReturnableType
    {
        string ReturnType { get; }
    }
}
