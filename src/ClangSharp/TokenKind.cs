namespace ClangSharp
{
    /// <summary>
    /// libclang's token kinds, with the values of its C enum.
    /// </summary>
    public enum TokenKind
    {
        Punctuation = 0,
        Keyword = 1,
        Identifier = 2,
        Literal = 3,
        Comment = 4
    }
}
