/*
 * Creates parsers and starts or stops their runners. Every public InitParser overload funnels into
 * the private one, which starts a runner only for external parsers. DisposeParser ends the runner
 * again for those same parsers.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public static class ParserUtils
    {
        public static IParser InitParser(Language language)
        {
            // Passes no runner info and turns the parser log off.
            return InitParser(language, null, false);
        }

        public static IParser InitParser(Language language, 
            ParserRunnerInfo runnerInfo, bool isParserLogEnabled)
        {
            IParser parser = ParserFactory.GetParser(language, isParserLogEnabled);
            return InitParser(parser, runnerInfo);
        }

        public static IParser InitParser(IParser parser)
        {
            return InitParser(parser, null);
        }

        static IParser InitParser(IParser parser, 
            ParserRunnerInfo runnerInfo)
        {
            // Parsers that run in-process get no runner. External ones start with the given runner
            // info, which may be null.
            if (BaseExternalParser.IsExternalParser(parser))
                (parser as IExternalParser).InitRunner(runnerInfo);

            return parser;
        }

        public static void DisposeParser(IParser parser)
        {
            // Null and in-process parsers need no cleanup, so they return early.
            if (parser == null)
                return;

            if (!BaseExternalParser.IsExternalParser(parser))
                return;

            (parser as IExternalParser).EndRunner();
        }
    }
}
