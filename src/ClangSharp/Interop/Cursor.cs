using System;

namespace ClangSharp.Interop
{
    /// <summary>
    /// Mirrors libclang's cursor struct: kind, an int and three opaque pointers, passed by value.
    /// </summary>
    internal struct Cursor
    {
        internal readonly CursorKind kind;
        private readonly int xdata;
        private readonly IntPtr data0;
        private readonly IntPtr data1;
        private readonly IntPtr data2;
    }
}
