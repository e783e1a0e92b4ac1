/*
 * Prints an output string together with optional params arguments.
 */
namespace Codice.CM.Server
{
    public interface IPrinter
    {
        void Print(string output, params object[] args);
    }
}
