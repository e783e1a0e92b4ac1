/*
 * Turns a native string handle into a managed string, then hands the handle back to the interop
 * layer to dispose.
 */
using System.Runtime.InteropServices;

namespace ClangSharp.Interop
{
    internal unsafe struct ClangString
    {
        private readonly void* Spelling;
        private readonly uint MustFreeString;

        public string ManagedString
        {
            get
            {
                // The copy must happen before the disposal below, because disposal releases the
                // memory this pointer reads.
                string s = Marshal.PtrToStringAnsi((System.IntPtr)Spelling);
                InteropResolver.GetInterop().clang_disposeString(this);
                return s;
            }
        }
    }
}
