/*
 * Creates the Roslyn-based formatter for C# or VB source and reports which languages have one. Any
 * failure while creating it is logged and turned into a null result, so callers must accept a null
 * formatter for every language.
 */
using Codice.LogWrapper;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public static class FormatterFactory
    {
        public static bool IsFormatterAvailable(Language language)
        {
            return IsRoslynParser(language);
        }

        public static IFormatter GetFormatter(Language language)
        {
            try
            {
                return CreateFormatter(language);
            }
            catch (System.Exception ex)
            {
                // Any exception from a formatter constructor gets a short notice at info level and
                // the language, message and stack trace at debug level, and then null is returned.
                mLog.Info(FORMATTER_INFO);
                mLog.DebugFormat(FORMATTER_ERROR, language, ex.Message, ex.StackTrace);
                return null;
            }
        }

        static IFormatter CreateFormatter(Language language)
        {
            switch (language)
            {
                case Language.CSharp:
                    return new RoslynFormatterCS();
                case Language.VB:
                    return new RoslynFormatterVB();
            }

            // Languages other than C# and VB get null without any exception or log entry.
            return null;
        }

        /// <summary>
        /// Must list the same languages as the cases in CreateFormatter; otherwise a language could
        /// be reported as available and still get null.
        /// </summary>
        static bool IsRoslynParser(Language language)
        {
            return (
                (language == Language.CSharp) ||
                (language == Language.VB));
        }

        const string FORMATTER_ERROR = "Error obtaining the formatter for {0} language: {1} {2}\n";
        const string FORMATTER_INFO =
            "The advanced feature related to the ignored format is not available because the formatter could not be created.\n";

        static readonly ILog mLog = LogManager.GetLogger("SemanticMerge");
    }
}
