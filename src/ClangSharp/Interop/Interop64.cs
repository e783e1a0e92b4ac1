namespace ClangSharp.Interop
{
    /// <summary>
    /// 64-bit Windows: the same entry points, loaded from libclang.dll beside the program.
    /// </summary>
    internal class Interop64 : InteropUnix
    {
    }
}
