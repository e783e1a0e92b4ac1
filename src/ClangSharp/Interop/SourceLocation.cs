/*
 * Holds an opaque native source location as three raw fields and compares two locations field by
 * field.
 */
#region

using System;

#endregion

namespace ClangSharp.Interop
{
    internal struct SourceLocation
    {
        private readonly nint data0;

        private readonly nint data1;

        private readonly uint data2;

        public bool Equals(SourceLocation other) =>
            data0 == other.data0 && data1 == other.data1 && data2 == other.data2;
    }
}
