/*
 * Pairs a file's extension with its detected language and answers whether a file can be parsed
 * semantically or reformatted, both judged from the extension alone.
 */
using System.IO;

using Codice.LogWrapper;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class LanguageInfo
    {
        public Language Language;
        public string Extension;

        public LanguageInfo(Language language, string extension)
        {
            this.Language = language;
            this.Extension = extension;
        }

        public static LanguageInfo GetLanguageInfo(string fileName)
        {
            // A name with no extension yields an empty string and so Unsupported.
            string extension = Path.GetExtension(fileName);

            return new LanguageInfo(LanguageGetter.GetLanguage(extension), extension);
        }

        public static bool IsSemantic(string fileName)
        {
            LanguageInfo language = GetLanguageInfo(fileName);

            // Files routed to an external parser count as semantic too.
            return language.Language != Language.Unsupported;
        }

        public static bool IsReformatAvailable(string fileName)
        {
            LanguageInfo language = GetLanguageInfo(fileName);

            return FormatterFactory.IsFormatterAvailable(language.Language);
        }
    }
}
