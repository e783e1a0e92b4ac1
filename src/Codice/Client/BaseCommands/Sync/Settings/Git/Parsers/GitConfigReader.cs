/*
 * Reads the git sync config file line by line into a GitConfig. Each line is trimmed, and blank
 * lines and lines starting with '#' or '//' are skipped. A bracketed line switches the current
 * section, and any other line goes to the parser for that section. The section stays in force
 * until the next header, so a section may be opened again later. Parser exceptions propagate, and
 * GitConfigManager turns them into a corrupt-file error.
 */
using System;
using System.IO;

namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    public static class GitConfigReader
    {
        public static GitConfig Read(string configFilePath)
        {
            using (StreamReader reader = new StreamReader(configFilePath))
            {
                return Read(reader);
            }
        }

        static GitConfig Read(StreamReader reader)
        {
            GitConfig result = new GitConfig();

            ConfigSections currentSection = ConfigSections.Unknown;

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Trimming here lets the section check and the parsers ignore surrounding
                // whitespace.
                line = line.Trim();

                // ignoring all the empty and comment lines
                if (!IsLineNeeded(line))
                    continue;

                if (ConfigSectionParser.IsSectionLine(line))
                {
                    currentSection = ConfigSectionParser.ReadSection(line);
                    continue;
                }

                switch (currentSection)
                {
                    case ConfigSections.EmailMapping:
                        EmailMappingParser.ReadUserEmail(line, result);
                        break;
                    case ConfigSections.Submodules:
                        SubmoduleParser.ReadSubmodule(line, result);
                        break;
                    case ConfigSections.Unknown:
                        // Data before the first header is rejected rather than assigned to a
                        // guessed section.
                        throw new Exception("No section has been defined.");
                    default:
                        throw new NotSupportedException(String.Format(
                            "Not supported section {0}", currentSection));
                }
            }

            return result;
        }

        static bool IsLineNeeded(string line)
        {
            if (line == string.Empty)
                return false;

            if (line.StartsWith(COMMENT_LINE_PREFIX_1))
                return false;

            return !line.StartsWith(COMMENT_LINE_PREFIX_2);
        }

        const string COMMENT_LINE_PREFIX_1 = "#";
        const string COMMENT_LINE_PREFIX_2 = "//";
    }
}
