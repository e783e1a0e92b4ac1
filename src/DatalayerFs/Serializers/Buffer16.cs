using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A 16-byte inline buffer (a guid or a hash) reached through the address of its first byte,
    /// FixedElementField, like the fixed buffers of the other rows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [UnsafeValueType]
    public struct Buffer16
    {
        public byte FixedElementField;
    }
}
