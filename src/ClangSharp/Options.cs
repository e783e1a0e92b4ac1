namespace ClangSharp
{
    /// <summary>
    /// Command-line switches for Index.CreateTranslationUnit, named with "_" in place of "-"
    /// and without the leading dash.
    /// </summary>
    public enum Options
    {
    }
}
