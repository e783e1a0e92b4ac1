/*
 * Declares how to derive a string key of a requested size from a path.
 */
namespace Codice.Client.Commands.Matcher
{
    internal interface IKeyGenerator
    {
        string CalculateKey(string path, int keySize);
    }
}
