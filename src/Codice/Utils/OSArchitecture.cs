/*
 * Names two processor architectures: 32-bit x86 and 64-bit x64.
 */
namespace Codice.Utils
{
    public enum OSArchitecture
    {
        x86,
        x64
    }
}
