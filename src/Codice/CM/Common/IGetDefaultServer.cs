/*
 * A single method that returns the default server as a string.
 */
namespace Codice.CM.Common
{
    public interface IGetDefaultServer
    {
        string GetDefaultServer();
    }
}
