using System;
using System.Collections.Generic;

using Antlr.Runtime;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Splits a find query into the tokens QueryParser reads. Keywords are matched without case;
    /// other words are ID. Strings are quoted with ' or " (the parser strips the quotes), numbers
    /// are LONG, operators are = != <> < <= > >=. Blanks and new lines go to the hidden channel.
    /// A character no rule takes becomes an invalid token, so the parser reports the error.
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

        public override void mTokens()
        {
            int c = input.LA(1);

            if (c == ' ' || c == '\t')
            {
                while (input.LA(1) == ' ' || input.LA(1) == '\t')
                    input.Consume();
                SetToken(QueryParser.WS, TokenChannels.Hidden);
                return;
            }

            if (c == '\r' || c == '\n')
            {
                while (input.LA(1) == '\r' || input.LA(1) == '\n')
                    input.Consume();
                SetToken(QueryParser.NL, TokenChannels.Hidden);
                return;
            }

            if (c == '\'' || c == '"')
            {
                input.Consume();
                while (input.LA(1) != c && input.LA(1) != CharStreamConstants.EndOfFile)
                    input.Consume();

                if (input.LA(1) == CharStreamConstants.EndOfFile)
                {
                    SetToken(TokenTypes.Invalid, TokenChannels.Default);
                    return;
                }

                input.Consume();
                SetToken(QueryParser.STRING, TokenChannels.Default);
                return;
            }

            if (IsDigit(c) || (c == '-' && IsDigit(input.LA(2))))
            {
                input.Consume();
                while (IsDigit(input.LA(1)))
                    input.Consume();
                SetToken(QueryParser.LONG, TokenChannels.Default);
                return;
            }

            if (IsWordChar(c))
            {
                int start = input.Index;
                while (IsWordChar(input.LA(1)))
                    input.Consume();

                string word = input.Substring(start, input.Index - start).ToLowerInvariant();

                int keyword;
                SetToken(
                    mKeywords.TryGetValue(word, out keyword) ? keyword : QueryParser.ID,
                    TokenChannels.Default);
                return;
            }

            input.Consume();

            switch (c)
            {
                case '(':
                    SetToken(QueryParser.LPAREN, TokenChannels.Default);
                    return;
                case ')':
                    SetToken(QueryParser.RPAREN, TokenChannels.Default);
                    return;
                case ':':
                    SetToken(QueryParser.COLON, TokenChannels.Default);
                    return;
                case '=':
                    SetToken(QueryParser.OPERATOR, TokenChannels.Default);
                    return;
                case '!':
                    if (input.LA(1) == '=')
                    {
                        input.Consume();
                        SetToken(QueryParser.OPERATOR, TokenChannels.Default);
                        return;
                    }
                    break;
                case '<':
                case '>':
                    if (input.LA(1) == '=' || (c == '<' && input.LA(1) == '>'))
                        input.Consume();
                    SetToken(QueryParser.OPERATOR, TokenChannels.Default);
                    return;
            }

            SetToken(TokenTypes.Invalid, TokenChannels.Default);
        }

        void SetToken(int type, int channel)
        {
            state.type = type;
            state.channel = channel;
        }

        static bool IsDigit(int c)
        {
            return c >= '0' && c <= '9';
        }

        static bool IsWordChar(int c)
        {
            return c == '_' || (c > 0 && c < char.MaxValue && char.IsLetterOrDigit((char)c));
        }

        static readonly Dictionary<string, int> mKeywords = new Dictionary<string, int>()
        {
            { "find", QueryParser.FIND },
            { "where", QueryParser.WHERE },
            { "on", QueryParser.ON },
            { "repository", QueryParser.REPOSITORY },
            { "repositories", QueryParser.REPOSITORIES },
            { "and", QueryParser.AND },
            { "or", QueryParser.OR },
            { "not", QueryParser.NOT },
            { "like", QueryParser.LIKE },
            { "between", QueryParser.BETWEEN },
        };
    }
}
