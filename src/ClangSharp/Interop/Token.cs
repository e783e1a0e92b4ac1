/*
 * Mirrors libclang's CXToken: four integer words followed by one pointer, kept in native order.
 */
using System;

namespace ClangSharp.Interop
{
    internal struct Token
    {
        private readonly uint data0;
        private readonly uint data1;
        private readonly uint data2;
        private readonly uint data3;
        internal readonly IntPtr ptr;
    }
}
