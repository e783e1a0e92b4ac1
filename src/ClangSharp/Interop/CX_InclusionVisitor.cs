/*
 * Gives libclang's inclusion-visitor callback a managed signature with the C calling convention,
 * so native code can call into managed code.
 */
using System;
using System.Runtime.InteropServices;

namespace ClangSharp.Interop
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void InclusionVisitor(IntPtr includedFile, IntPtr inclusionStack, uint stackSize, IntPtr clientData);
}
