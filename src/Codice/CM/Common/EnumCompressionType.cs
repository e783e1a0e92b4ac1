/*
 * Serializable 16-bit flags for compression and AES key sizes; as flags, ZLib (2) can be ORed with
 * an Aes bit.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    [Flags]
    public enum EnumCompressionType : short
    {
        None = 0,
        ZLib = 2,
        NoneExternal = 256,
        Aes128 = 512,
        Aes192 = 1024,
        Aes256 = 2048,
    }
}
