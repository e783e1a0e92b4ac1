namespace ClangSharp.Interop
{
    /// <summary>
    /// 32-bit Windows: the same entry points, loaded from libclang.dll beside the program.
    /// </summary>
    internal class Interop32 : InteropUnix
    {
    }
}
