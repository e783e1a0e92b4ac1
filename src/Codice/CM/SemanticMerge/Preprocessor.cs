/*
 * Finds preprocessor directives by walking libclang's token stream for the translation unit and
 * turns each into a Node covering its source lines. GetDirectives looks for a '#' punctuation
 * token followed by a known directive word. It then reads the directive's identifier from the
 * following tokens and extends the span across backslash-continued lines. Finally it skips tokens
 * up to the end of that span, so tokens inside a directive body are not scanned as new directives.
 * All helpers share one token enumerator, so the order of calls decides which tokens each one
 * consumes.
 */
using System.Collections.Generic;
using System.Text;

using ClangSharp;

namespace Codice.CM.SemanticMerge
{
    class Preprocessor
    {
        public Preprocessor(TranslationUnit tu)
        {
            mTranslationUnit = tu;
        }

        public List<Node> GetDirectives()
        {
            List<Node> result = new List<Node>();

            // A single enumerator is shared by every helper, and each GetNextToken call advances
            // it for all of them.
            IEnumerator<Token> tokens = mTranslationUnit.Tokenize().GetEnumerator();

            // When skipping past a directive stops on a token that has already been read, this
            // flag makes the loop reuse that token instead of advancing past it.
            bool skipGetNextToken = false;
            Token currentToken = null;
            while (skipGetNextToken || (currentToken = GetNextToken(tokens)) != null)
            {
                skipGetNextToken = false;
                if (!IsSharpDelimiter(currentToken))
                    continue;

                // The token after '#' is the candidate directive word; its spelling is normalised
                // before the lookup.
                currentToken = GetNextToken(tokens);
                if (currentToken != null)
                    currentToken.Spelling = GetSpellingDirectiveToken(currentToken);
                // A '#' followed by a word not in mDirectives, or by the end of input, is ignored
                // and scanning goes on from the next token.
                if (!IsPreprocessorDirective(currentToken))
                {
                    continue;
                }

                string directiveIdentifier = GetDirectiveIdentifier(currentToken, tokens);
                Node directive = SlurpDirective(directiveIdentifier, currentToken);
                result.Add(directive);

                // Skips every token that starts before directive.End, such as the body of a
                // #define, and returns the first token at or after it, or null at end of input.
                currentToken = ConsumeTokensUntilNextDeclaration(tokens, directive.End);

                skipGetNextToken = (currentToken != null);
            }
            return result;
        }

        // libclang does not include any whitespace before the directive name in the spelling.
        // See: https://sourceforge.net/p/cppcheck/discussion/general/thread/5d97a595/
        string GetSpellingDirectiveToken(Token token)
        {
            // When the spelling has leading whitespace, the source is scanned from the token start
            // to the first non-whitespace character, and the word is re-read there using the
            // trimmed length; a line break reached first keeps the spelling unchanged.
            string spelling = token.Spelling;
            int spellingLength = spelling.Length;
            string spellingTrimmed = spelling.TrimStart();
            int spellingTrimmedLength = spellingTrimmed.Length;

            if (spellingLength == spellingTrimmedLength)
            {
                return spelling;
            }

            int i = token.Extent.Start.Offset;
            for (; i < mTranslationUnit.AsciiSource.Length - 1; i++)
            {
                string spellingChar = mTranslationUnit.GetText(i, 1);
                if (spellingChar == "\n" || spellingChar == "\r")
                {
                    return spelling;
                }
                if (!string.IsNullOrWhiteSpace(spellingChar))
                {
                    break;
                }
            }

            // e.g. a spelling of two spaces plus "define" has trimmed length 6, so six characters
            // are read from the first non-blank offset.
            return mTranslationUnit.GetText(i, spellingTrimmedLength);
        }

        Node SlurpDirective(
            string identifier,
            Token token)
        {
            // The span starts at the beginning of the line holding the directive word, so it
            // includes the '#' and any indentation before it.
            int start = token.Extent.Start.OffsetAtStartOfLine;
            // end starts one before the word's end because the loop increments it before each
            // search.
            int end = token.Extent.End.Offset - 1;
            int lastCharIndex = mTranslationUnit.AsciiSource.Length - 1;

            while (end < mTranslationUnit.AsciiSource.Length)
            {
                end++;
                int eolIndex;
                bool hasFoundEOL = CharacterFinder.TryFindEndOfLine(
                    end, lastCharIndex, mTranslationUnit.AsciiSource, out eolIndex);
                if (hasFoundEOL)
                {
                    // A backslash just before the search position marks a directive that continues
                    // on the next line, so searching goes on from there.
                    bool isMultilineDirective = GetCharacterAt(end - 1) == CHAR_TO_CONCATENATE;

                    // we are checking characters directly
                    // skipping tokens, for instance #define
                    // is defined directly
                    end += eolIndex - 1;

                    // The loop stops at the first line that does not end in a backslash, or when
                    // end is not positive.
                    bool hasFinishedAnyMacroDefinitionLine =
                        end <= 0 || !isMultilineDirective;

                    if (hasFinishedAnyMacroDefinitionLine)
                    {
                        break;
                    }
                }
            }

            // Only #include gets its own kind; every other directive shares
            // PreprocessingDirective, and the directive word becomes the alias.
            CursorKind kind = (token.Spelling == INCLUDE_DIRECTIVE) ?
                CursorKind.InclusionDirective : CursorKind.PreprocessingDirective;

            // identifier & alias
            return new Node(mTranslationUnit, identifier, token.Spelling, start, end, kind);
        }

        string GetDirectiveIdentifier(Token token, IEnumerator<Token> tokens)
        {
            // Only #define, #include and #undef have a name to read; other directives get an empty
            // identifier and consume no further tokens.
            if (!mDirectivesWithIdentifiers.Contains(token.Spelling))
            {
                return string.Empty;
            }

            // macro identifier
            Token nextToken = GetNextToken(tokens);

            if (nextToken == null)
            {
                return string.Empty;
            }

            // A first token other than '<' is taken as the whole name, e.g. the macro name after
            // #define.
            if (nextToken.Spelling != LESS_THAN_SIGN)
            {
                return nextToken.Spelling;
            }

            // #include <....>

            StringBuilder includeBuilder = new StringBuilder();
            includeBuilder.Append(nextToken.Spelling);

            // Joins the tokens of an angle-bracket include, such as "<", "stdio", ".", "h", ">",
            // back into one name, stopping at the closing ">" or at the end of the input.
            while ((nextToken = GetNextToken(tokens)) != null
                && nextToken.Spelling != GREATER_THAN_SIGN)
            {
                includeBuilder.Append(nextToken.Spelling);
            }
            // At end of input the name is returned without a closing '>'.
            if (nextToken != null)
                includeBuilder.Append(nextToken.Spelling);

            return includeBuilder.ToString();
        }

        char GetCharacterAt(int index)
        {
            return mTranslationUnit.AsciiSource[index];
        }

        bool IsSharpDelimiter(Token token)
        {
            return token.Kind == TokenKind.Punctuation
                && token.Spelling == SHARP_CHAR;
        }

        bool IsPreprocessorDirective(Token token)
        {
            return token != null && mDirectives.Contains(token.Spelling);
        }

        Token GetNextToken(
            IEnumerator<Token> tokens)
        {
            // Returns null once the stream is exhausted, which every caller uses as its end
            // condition.
            return tokens.MoveNext() ? tokens.Current : null;
        }

        Token ConsumeTokensUntilNextDeclaration(
            IEnumerator<Token> tokens, int offset)
        {
            // Starts from the token the enumerator already points at, which may itself already lie
            // past the directive.
            Token token = tokens.Current;

            while (token != null)
            {
                if (token.Extent.Start.Offset >= offset)
                {
                    return token;
                }

                token = GetNextToken(tokens);
            }

            return token;
        }

        /// <summary>
        /// The directive words recognised after '#'; any other word after '#' is not treated as a
        /// directive.
        /// </summary>
        internal static readonly HashSet<string> mDirectives = new HashSet<string>
        {
            PRAGMA_DIRECTIVE,
            DEFINE_DIRECTIVE,
            INCLUDE_DIRECTIVE,
            IF_DIRECTIVE,
            IFNDEF_DIRECTIVE,
            IFDEF_DIRECTIVE,
            ELIF_DIRECTIVE,
            ELSE_DIRECTIVE,
            ENDIF_DIRECTIVE,
            UNDEF_DIRECTIVE,
            WARN_DIRECTIVE,
            ERROR_DIRECTIVE,
            LINE_DIRECTIVE
        };

        internal const string SHARP_CHAR = "#";

        internal const string PRAGMA_DIRECTIVE = "pragma";
        internal const string DEFINE_DIRECTIVE = "define";
        internal const string INCLUDE_DIRECTIVE = "include";
        internal const string IF_DIRECTIVE = "if";
        internal const string IFNDEF_DIRECTIVE = "ifndef";
        internal const string IFDEF_DIRECTIVE = "ifdef";
        internal const string ELIF_DIRECTIVE = "elif";
        internal const string ELSE_DIRECTIVE = "else";
        internal const string ENDIF_DIRECTIVE = "endif";
        const string UNDEF_DIRECTIVE = "undef";
        const string WARN_DIRECTIVE = "warning";
        const string ERROR_DIRECTIVE = "error";
        const string LINE_DIRECTIVE = "line";

        /// <summary>
        /// Directives whose following tokens are read as an identifier by GetDirectiveIdentifier.
        /// </summary>
        static readonly HashSet<string> mDirectivesWithIdentifiers = new HashSet<string> {
            UNDEF_DIRECTIVE,
            DEFINE_DIRECTIVE,
            INCLUDE_DIRECTIVE,
        };

        const string LESS_THAN_SIGN = "<";
        const string GREATER_THAN_SIGN = ">";
        /// <summary>
        /// Line-continuation character for multi-line directives.
        /// </summary>
        const char CHAR_TO_CONCATENATE = '\\';

        TranslationUnit mTranslationUnit;
    }
}
