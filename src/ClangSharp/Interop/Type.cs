/*
 * Mirrors libclang's CXType: a kind followed by two opaque pointers.
 */
using System;

namespace ClangSharp.Interop
{
    internal struct Type
    {
        internal ClangSharp.Type.Kind kind;
        private readonly IntPtr data0;
        private readonly IntPtr data1;
    }
}
