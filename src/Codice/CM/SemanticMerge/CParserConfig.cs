/*
 * Reads an optional INI-like configuration file and turns it into clang command-line arguments.
 * Load scans the file line by line: headers such as "[Macros]" or "[Includes]", matched
 * case-insensitively, switch the current section, and other non-empty lines not starting with ';'
 * are collected for that section. ToArguments writes the collected macro lines to a temporary
 * header and returns "-imacros<path>" followed by one "-I<line>" per include line. Load must run
 * before ToArguments, otherwise the lists are empty and ToArguments returns null.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.SemanticMerge
{
    internal class CParserConfig
    {
        internal CParserConfig()
        {
            mMacros = new List<string>();
            mIncludeArguments = new List<string>();

            mConfigFileName = GetParserConfigFileName();
        }

        internal void Load()
        {
            // A missing file is not an error. The lists stay empty, so ToArguments returns null.
            if (!File.Exists(mConfigFileName))
                return;

            using (StreamReader streamReader = new StreamReader(mConfigFileName))
            {
                string line;
                // Lines before the first header fall into Unknown and are ignored.
                SectionType section = SectionType.Unknown;

                while ((line = streamReader.ReadLine()) != null)
                {
                    // Trimming first lets indented headers and comments be recognised.
                    line = line.Trim();

                    // Any line wrapped in '[' and ']' counts as a header. An unrecognised one such
                    // as "[Other]" switches to Unknown, so its lines are dropped until the next
                    // known header.
                    if (IsSectionLine(line))
                    {
                        section = GetSectionType(line);
                        continue;
                    }

                    ProcessLine(section, line);
                }
            }
        }

        internal string[] ToArguments()
        {
            // Null, not an empty array, when nothing was configured.
            if (!HasArguments())
                return null;

            List<string> arguments = new List<string>();

            if (HasMacroArgument())
            {
                arguments.Add(BuildMacroArgument());
            }

            if (HasIncludeArguments())
            {
                arguments.AddRange(mIncludeArguments);
            }

            return arguments.ToArray();
        }

        string BuildMacroArgument()
        {
            if (!HasMacroArgument())
                return string.Empty;

            // Each call creates a new temporary file and writes the macro lines verbatim, one per
            // line. The path is appended to "-imacros" with no space, giving for example
            // "-imacros/tmp/a.h".
            string macroFile = TmpFSHelper.GetTmpFilePathWithExtension(".h");
            System.IO.File.WriteAllLines(macroFile, mMacros.ToArray());

            return string.Format("{0}{1}", MACRO_ARG, macroFile);
        }

        SectionType GetSectionType(string line)
        {
            if (AreEqualSection(MACRO_SECTION, line))
                return SectionType.Macro;

            if (AreEqualSection(INCLUDE_SECTION, line))
                return SectionType.Include;

            return SectionType.Unknown;
        }

        void ProcessLine(SectionType type, string line)
        {
            if (string.IsNullOrEmpty(line))
                return;

            // IsComment reads line[0], which only happens after the empty check above has ruled
            // out empty lines.
            if (IsComment(line))
                return;

            if (type == SectionType.Macro)
                mMacros.Add(line);

            if (type == SectionType.Include)
                mIncludeArguments.Add(INCLUDE_ARG + line);
        }

        string GetParserConfigFileName()
        {
            return Config.GetConfigFileName(PARSER_CONFIG_FILE);
        }

        string GetSectionName(string name)
        {
            return string.Format("{0}{1}{2}",
                SECTION_START_CHAR, name, SECTION_END_CHAR);
}

        bool IsSectionLine(string line)
        {
            return line.StartsWith(SECTION_START_CHAR) &&
                line.EndsWith(SECTION_END_CHAR);
        }

        bool AreEqualSection(string section, string line)
        {
            // Case-insensitive comparison, so "[MACROS]" selects the Macros section.
            return GetSectionName(section).ToLower() == line.ToLower();
        }

        bool IsComment(string line)
        {
            char firstCharacter = line[0];
            return firstCharacter == SEMICOLON_CHAR;
        }

        bool HasArguments()
        {
            return HasMacroArgument() || HasIncludeArguments();
        }

        bool HasMacroArgument()
        {
            return mMacros.Count > 0;
        }

        bool HasIncludeArguments()
        {
            return mIncludeArguments.Count > 0;
        }

        /// <summary>
        /// Unknown is both the initial state and the state after an unrecognised header; lines in
        /// it are discarded.
        /// </summary>
        enum SectionType
        {
            Unknown = 0,
            Macro = 1,
            Include = 2
        }

        const string MACRO_ARG = "-imacros";
        const string INCLUDE_ARG = "-I";

        const char SEMICOLON_CHAR = ';';
        const string MACRO_SECTION = "Macros";
        const string INCLUDE_SECTION = "Includes";
        const string SECTION_START_CHAR = "[";
        const string SECTION_END_CHAR = "]";
        const string PARSER_CONFIG_FILE = "csemanticparser.conf";

        List<string> mMacros;
        List<string> mIncludeArguments;

        string mConfigFileName;
    }
}
