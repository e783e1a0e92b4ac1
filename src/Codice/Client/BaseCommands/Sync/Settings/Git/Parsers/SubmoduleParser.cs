/*
 * Parses lines of the submodules section. Repository mapping lines go to
 * GitRepositoryMappingParser and are appended to the config's live mapping list. Key=value lines
 * add submodule Git URLs or xlinked repository names to ignore.
 */
using System;

namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    internal class SubmoduleParser
    {
        internal static void ReadSubmodule(string line, GitConfig result)
        {
            // Mapping detection runs first, so any line with "->" after its first character is
            // treated as a mapping even when it also holds '='.
            if (GitRepositoryMappingParser.IsRepositoryMapping(line))
            {
                result.GetRepositoryMappings().AddRange(
                    GitRepositoryMappingParser.GetRepositoryMappings(
                        new System.Collections.Generic.List<string>(new string[] { line })));
                return;
            }

            int equalIndex = line.IndexOf(IGNORE_SEPARATOR);
            if (equalIndex > 0)
            {
                ParseIgnoreEntry(line, result);
                return;
            }

            throw new Exception(String.Format(
                "Submodule configuration is not valid. Line:{0}", line));
        }

        static void ParseIgnoreEntry(string line, GitConfig result)
        {
            int equalIndex = line.IndexOf(IGNORE_SEPARATOR);
            string identifier = line.Substring(0, equalIndex).Trim();
            string value = line.Substring(equalIndex + 1).Trim();

            // Keys match exactly and case-sensitively after trimming; the value is trimmed and may
            // be empty, and a repeated value is appended again.
            switch (identifier)
            {
                case IGNORE_SUBMODULE:
                    result.AddSubmoduleGitUrlToIgnore(value);
                    break;
                case IGNORE_XLINK:
                    result.AddXlinkedRepositoryToIgnore(value);
                    break;
                default:
                    throw new Exception(String.Format(
                        "Submodule configuration is not valid. Line:{0}", line));
            }
        }

        const string IGNORE_SEPARATOR = "=";
        const string IGNORE_XLINK = "ignore.xlinkRepository";
        const string IGNORE_SUBMODULE = "ignore.submoduleUrl";
    }
}
