/*
 * Exposes a readable and writable body text for a declaration.
 */
namespace Codice.Tree
{
    public interface IBodyDeclaration
    {
        string Body { get; set; }
    }
}
