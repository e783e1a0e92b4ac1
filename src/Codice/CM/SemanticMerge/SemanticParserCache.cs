/*
 * Keeps one parser per natively supported language and one per external parser configuration line,
 * creating each on first request and reusing it afterwards. For an external language, the parser
 * configuration is looked up by file extension in "externalparsers.conf", and an empty entry means
 * no parser. CloseExternalParsers ends the runner of every cached parser that is an
 * IExternalParser and empties both caches, so later requests create new parsers. Each cache is
 * guarded by its own lock.
 */
using System.Collections.Generic;

using Codice.Utils;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class SemanticParserCache
    {
        public static IParser GetSemanticParser(LanguageInfo languageInfo)
        {
            return Get().DoGetSemanticParser(languageInfo);
        }

        public static void CloseExternalParsers()
        {
            Get().DoCloseExternalParsers();
        }

        public static string GetParserPath(string extension)
        {
            // The trimmed entry is also the key under which the external parser is cached.
            return ConfigurationManager.GetEntry(
                EXTERNAL_PARSERS_CONF, extension).Trim();
        }

        void DoCloseExternalParsers()
        {
            // Native parsers are cleared too, after the runners of any that are external parsers
            // are ended.
            lock (mSemanticParsers)
            {
                EndExternalParserRunner(mSemanticParsers.Values);
                mSemanticParsers.Clear();
            }

            lock (mSemanticExternalParsers)
            {
                EndExternalParserRunner(mSemanticExternalParsers.Values);
                mSemanticExternalParsers.Clear();
            }
        }

        static void EndExternalParserRunner(IEnumerable<IParser> parsers)
        {
            foreach (IParser parser in parsers)
            {
                IExternalParser externalParser = parser as IExternalParser;

                if (externalParser != null)
                    externalParser.EndRunner();
            }
        }

        IParser DoGetSemanticParser(LanguageInfo languageInfo)
        {
            // An invalid language gives null without touching any cache.
            if (languageInfo.Language == Language.Invalid)
                return null;

            if (languageInfo.Language == Language.External)
                return GetExternalParser(languageInfo.Extension);

            return GetNativelySupportedParser(languageInfo.Language);
        }

        IParser GetExternalParser(string extension)
        {
            lock (mSemanticExternalParsers)
            {
                string externalParser = GetParserPath(extension);

                // With no configured entry for the extension, null is returned and nothing is
                // cached.
                if (string.IsNullOrEmpty(externalParser))
                    return null;

                IParser parser;

                // The key is the configuration line itself, so two extensions mapped to the same
                // line share one parser.
                if (mSemanticExternalParsers.TryGetValue(externalParser, out parser))
                    return parser;

                ParserRunnerInfo parserRunnerInfo = ParserRunnerInfo.FromConfigurationLine(externalParser);

                // The parser is created while the lock is held, so concurrent callers for the same
                // line wait and then get the same instance.
                parser = ParserUtils.InitParser(Language.External, parserRunnerInfo, false);

                mSemanticExternalParsers.Add(externalParser, parser);

                return parser;
            }
        }

        IParser GetNativelySupportedParser(Language language)
        {
            lock (mSemanticParsers)
            {
                IParser parser;

                if (mSemanticParsers.TryGetValue(language, out parser))
                    return parser;

                parser = ParserUtils.InitParser(language);

                mSemanticParsers.Add(language, parser);

                return parser;
            }
        }

        /// <summary>
        /// Native parsers, keyed by language.
        /// </summary>
        Dictionary<Language, IParser> mSemanticParsers =
            new Dictionary<Language, IParser>();
        /// <summary>
        /// External parsers, keyed by the trimmed configuration line rather than by extension.
        /// </summary>
        Dictionary<string, IParser> mSemanticExternalParsers =
            new Dictionary<string, IParser>();

        /// <summary>
        /// The single instance is created on first use and shared by all the static entry points.
        /// </summary>
        static SemanticParserCache Get()
        {
            if (mInstance == null)
                mInstance = new SemanticParserCache();

            return mInstance;
        }

        SemanticParserCache() { }

        static SemanticParserCache mInstance;

        const string EXTERNAL_PARSERS_CONF = "externalparsers.conf";
    }
}
