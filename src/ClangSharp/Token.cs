namespace ClangSharp
{
    /// <summary>
    /// A lexed token, copied out of libclang so it outlives the native token list.
    /// </summary>
    public class Token
    {
        public TokenKind Kind { get; private set; }
        public string Spelling { get; set; }
        public SourceRange Extent { get; private set; }

        internal Token(TokenKind kind, string spelling, SourceRange extent)
        {
            Kind = kind;
            Spelling = spelling;
            Extent = extent;
        }

        public override string ToString()
        {
            return Spelling;
        }
    }
}
