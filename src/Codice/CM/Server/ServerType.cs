/*
 * Lists server kinds, stored as the byte values zero, one and two.
 */
using Codice.CM.Common;

namespace Codice.CM.Server
{
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public enum ServerType : byte
    {
        Local = 0,
        Azure = 1,
        Cloud2 = 2
    }
}
