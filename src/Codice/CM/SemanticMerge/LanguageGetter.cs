/*
 * Maps a file extension, with its leading dot, to the language whose parser handles it, falling
 * back to the external parsers configuration for extensions that are not built in.
 */
using System.Collections.Generic;

using Codice.Tree;
using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    public static class LanguageGetter
    {
        private const string EXTERNAL_PARSERS_CONF = "externalparsers.conf";
        /// <summary>
        /// Comparisons are exact and case-sensitive, so ".CS" is not taken as C# and goes on to the
        /// configuration check. Built-in extensions are tested first, so the configuration cannot
        /// reassign them. Null or empty input gives Unsupported.
        /// </summary>
        public static Language GetLanguage(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return Language.Unsupported;

            if (extension == ".cs")
                return Language.CSharp;

            if (extension == ".vb")
                return Language.VB;

            if (extension == ".java" || extension == ".jav")
                return Language.Java;

            if (extension == ".h" || extension == ".c")
                return Language.C;

            List<string> CPPExtensions = new List<string>
            {
                ".hpp",
                ".cpp",
                ".cc",
                ".cp",
                ".c++",
                ".cxx"
            };

            if (CPPExtensions.Contains(extension))
                return Language.CPlusPlus;

            if (extension == ".php" || extension == ".php7")
                return Language.PHP;

            if (ConfigurationManager.HasEntryDefined(EXTERNAL_PARSERS_CONF, extension))
                return Language.External;

            return Language.Unsupported;
        }
    }
}
