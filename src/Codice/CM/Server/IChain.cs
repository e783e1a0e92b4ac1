/*
 * Links an object to a destination under a named interface.
 */
namespace Codice.CM.Server
{
    public interface IChain
    {
        void Chain(object dst, string interfaceName);
    }
}
