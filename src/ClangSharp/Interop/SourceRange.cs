/*
 * Mirrors libclang's CXSourceRange, so the field order and field sizes must match the native
 * struct.
 */
using System;

namespace ClangSharp.Interop
{
    internal struct SourceRange
    {
        private readonly IntPtr data0;
        private readonly IntPtr data1;
        private readonly uint beginIntData;
        private readonly uint endIntData;
    }
}
