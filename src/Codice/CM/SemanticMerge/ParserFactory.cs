/*
 * Maps a language to a new parser instance on every call.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public static class ParserFactory
    {
        /// <summary>
        /// Only the external, C++ and PHP builders take the parser-log flag. A language with no
        /// case returns null, so callers get no parser rather than an exception.
        /// </summary>
        public static IParser GetParser(Language language, bool isParserLogEnabled)
        {
            switch(language)
            {
                case Language.CSharp:
                    return new RoslynSyntaxTreeBuilderCS();

                case Language.VB:
                    return new RoslynSyntaxTreeBuilderVB();

                case Language.Java:
                    return new JDTSyntaxTreeBuilder();

                case Language.C:
                    return new CParserSyntaxTreeBuilder();

                case Language.External:
                    return new ExternalSyntaxTreeBuilder(isParserLogEnabled);

                case Language.CPlusPlus:
                    return new CDTSyntaxTreeBuilder(isParserLogEnabled);

                case Language.PHP:
                    return new PHPSyntaxTreeBuilder(isParserLogEnabled);
            }

            return null;
        }
    }
}
