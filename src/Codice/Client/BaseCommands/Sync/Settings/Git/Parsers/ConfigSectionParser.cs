/*
 * Recognizes section header lines such as [email-mapping] or [submodules] and turns them into
 * ConfigSections values, throwing on malformed or unknown headers.
 */
using System;

namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    internal static class ConfigSectionParser
    {
        internal static bool IsSectionLine(string line)
        {
            // This reads the first character, so the line must be non-empty; GitConfigReader only
            // passes trimmed, non-empty lines.
            return line[0] == SECTION_BEGIN_TOKEN;
        }

        internal static ConfigSections ReadSection(string line)
        {
            if ((line[0] != SECTION_BEGIN_TOKEN) ||
               (line[line.Length-1] != SECTION_END_TOKEN))
            {
                throw new Exception(String.Format(
                   "The section is not well defined. Line: {0}", line));
            }

            // Only the brackets are stripped, with no trimming: "[Email-Mapping]" gives
            // "Email-Mapping", which matches case-insensitively, but "[ submodules ]" gives "
            // submodules " and throws as unknown.
            string section = line.Substring(1, line.Length - 2);
            return GetConfigSection(section);
        }

        static ConfigSections GetConfigSection(string section)
        {
            if (section.Equals(
                SECTION_SUBMODULES, StringComparison.InvariantCultureIgnoreCase))
                return ConfigSections.Submodules;

            if (section.Equals(
                SECTION_EMAIL_MAPPING, StringComparison.InvariantCultureIgnoreCase))
                return ConfigSections.EmailMapping;

            throw new Exception(String.Format("Unknow section {0}.", section));
        }

        const char SECTION_BEGIN_TOKEN = '[';
        const char SECTION_END_TOKEN = ']';

        const string SECTION_EMAIL_MAPPING = "email-mapping";
        const string SECTION_SUBMODULES = "submodules";
    }
}
