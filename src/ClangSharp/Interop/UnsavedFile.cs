/*
 * Mirrors libclang's CXUnsavedFile, which gives the in-memory contents for a named file.
 */
namespace ClangSharp.Interop
{
    internal struct UnsavedFile
    {
        internal string Filename;

        internal string Contents;

        internal ulong Length;
    }
}
