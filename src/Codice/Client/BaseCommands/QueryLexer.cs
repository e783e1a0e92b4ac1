/*
 * Turns the characters of a find query into tokens, one per mTokens call, choosing the rule from
 * the next character. Symbols are consumed directly, and operators and quoted strings read a few
 * more characters. Runs of digits or identifier characters go through ConsumeWhile with a
 * predicate, and GetKeywordOrId then classes a finished word as a keyword or an ID. Each branch
 * only sets state.type, plus state.channel for whitespace; the token text is the span consumed.
 */
using Antlr.Runtime;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Splits a find query into the tokens QueryParser reads: keywords (in any case), names,
    /// quoted strings, numbers, comparison operators, parentheses and colons. Blanks and new
    /// lines go to the hidden channel.
    /// </summary>
    public class QueryLexer : Lexer
    {
        public QueryLexer(ICharStream input)
            : base(input, new RecognizerSharedState())
        {
        }

        public override string GrammarFileName
        {
            get { return "Query.g"; }
        }

        /// <summary>
        /// Each call must consume input and set state.type; a character no branch accepts, such as
        /// '-', throws NoViableAltException.
        /// </summary>
        public override void mTokens()
        {
            int c = input.LA(1);

            // A whole run of blanks becomes one token, on the hidden channel so the parser never
            // sees it.
            if (c == ' ' || c == '\t')
            {
                ConsumeWhile(IsBlank);
                SetHidden(QueryParser.WS);
                return;
            }

            if (c == '\r' || c == '\n')
            {
                ConsumeWhile(IsNewLine);
                SetHidden(QueryParser.NL);
                return;
            }

            switch (c)
            {
                case '(':
                    ConsumeAs(QueryParser.LPAREN);
                    return;
                case ')':
                    ConsumeAs(QueryParser.RPAREN);
                    return;
                case ':':
                    ConsumeAs(QueryParser.COLON);
                    return;
                case '=':
                    ConsumeAs(QueryParser.OPERATOR);
                    return;
                case '<':
                // Reads "<", "<=", ">" or ">=", all as OPERATOR.
                case '>':
                    input.Consume();
                    if (input.LA(1) == '=')
                        input.Consume();
                    state.type = QueryParser.OPERATOR;
                    return;
                case '!':
                    // '!' is only valid as "!=": Match fails on any other next character.
                    input.Consume();
                    Match('=');
                    state.type = QueryParser.OPERATOR;
                    return;
                case '\'':
                case '"':
                    mSTRING(c);
                    return;
            }

            if (IsDigit(c))
            {
                // Only ASCII digits count, so "12ab" yields LONG "12" then ID "ab".
                ConsumeWhile(IsDigit);
                state.type = QueryParser.LONG;
                return;
            }

            if (IsIdStart(c))
            {
                ConsumeWhile(IsIdPart);
                // The consumed span is compared after lowering, so "Where" and "WHERE" are both
                // WHERE.
                state.type = GetKeywordOrId(Text);
                return;
            }

            throw new NoViableAltException(string.Empty, 0, 0, input);
        }

        void mSTRING(int quote)
        {
            // Consumes the opening quote and then everything up to the same quote or the end of
            // input, so a string may hold the other quote kind: "it's" is one STRING.
            input.Consume();

            while (input.LA(1) != quote && input.LA(1) != CharStreamConstants.EndOfFile)
                input.Consume();

            // At the end of input the closing quote is missing and Match fails; otherwise it
            // consumes the quote, which stays in the token text.
            Match(quote);
            state.type = QueryParser.STRING;
        }

        void ConsumeAs(int type)
        {
            input.Consume();
            state.type = type;
        }

        void SetHidden(int type)
        {
            state.type = type;
            state.channel = Hidden;
        }

        void ConsumeWhile(System.Func<int, bool> accepts)
        {
            while (accepts(input.LA(1)))
                input.Consume();
        }

        static int GetKeywordOrId(string text)
        {
            switch (text.ToLowerInvariant())
            {
                case "and": return QueryParser.AND;
                case "between": return QueryParser.BETWEEN;
                case "find": return QueryParser.FIND;
                case "like": return QueryParser.LIKE;
                case "not": return QueryParser.NOT;
                case "on": return QueryParser.ON;
                case "or": return QueryParser.OR;
                case "repositories": return QueryParser.REPOSITORIES;
                case "repository": return QueryParser.REPOSITORY;
                case "where": return QueryParser.WHERE;
                default: return QueryParser.ID;
            }
        }

        static bool IsBlank(int c)
        {
            return c == ' ' || c == '\t';
        }

        static bool IsNewLine(int c)
        {
            return c == '\r' || c == '\n';
        }

        static bool IsDigit(int c)
        {
            return c >= '0' && c <= '9';
        }

        static bool IsIdStart(int c)
        {
            // c > 0 keeps end of input (-1) out before the cast; char.IsLetter also admits
            // non-ASCII letters.
            return c == '_' || (c > 0 && char.IsLetter((char)c));
        }

        static bool IsIdPart(int c)
        {
            // Hyphens and dots are not identifier characters, so "my-branch" stops after "my" and
            // the '-' then throws.
            return IsIdStart(c) || IsDigit(c);
        }
    }
}
