/*
 * Reads and writes submodule lists in the section-and-key text format of .gitmodules files.
 * GetSubmodules scans the lines, opens a Submodule at each "submodule" section header, fills Path
 * and Url from the path and url keys, and closes the entry at the next header or at end of input.
 * WriteSubmodules writes one header plus tab-indented path and url lines per entry, naming each
 * section after its path. Lines outside submodule sections and any other keys are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Foreign.Git.Submodules
{
    public static class SubmoduleParser
    {
        public const string SUBMODULES_FILE_NAME = ".gitmodules";

        const char SECTION_BEGIN_TOKEN = '[';
        const string SUBMODULE_SECTION_PREFIX = "submodule";
        const string PATH_FIELD_KEY = "path";
        const string URL_FIELD_KEY = "url";

        const char FIELD_SEPARATOR = '=';
        const char COMMENT_PREFIX_I = ';';
        const char COMMENT_PREFIX_II = '#';

        const string SUBMODULE_SECTION_WRITABLE_FORMAT = "[submodule \"{0}\"]";
        const string FIELD_WRITABLE_FORMAT = "\t{0} = {1}";

        public static IList<Submodule> GetSubmodules(string filePath)
        {
            // OpenOrCreate means a missing file is created empty and yields an empty list rather
            // than an exception.
            using (FileStream file = new FileStream(filePath, FileMode.OpenOrCreate))
            {
                return GetSubmodules(file);
            }
        }

        public static void WriteSubmodules(string submodulesFile, IList<Submodule> submodules)
        {
            // The writer creates or truncates the file before the null check, so a null list still
            // leaves an empty file.
            using (StreamWriter writer = new StreamWriter(submodulesFile))
            {
                if (submodules == null)
                    return;

                foreach (Submodule submodule in submodules)
                    WriteSubmodule(submodule, writer);
            }
        }

        internal static IList<Submodule> GetSubmodules(Stream content)
        {
            IList<Submodule> submodules = new List<Submodule>();

            // Disposing the reader also closes the stream passed in.
            using (StreamReader reader = new StreamReader(content))
            {
                Submodule submodule = null;

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Trimming first lets indented keys match and turns whitespace-only lines into
                    // empty ones that are skipped. Skipping them also keeps line[0] in
                    // IsSectionHeader in range.
                    line = line.Trim();

                    if (line == string.Empty)
                        continue;

                    if (IsSectionHeader(line))
                    {
                        // Any header ends the current submodule. A non-submodule header such as
                        // [core] leaves submodule null, so the keys that follow it are ignored.
                        if (submodule != null)
                        {
                            submodules.Add(submodule);
                            submodule = null;
                        }

                        if (IsSubmoduleSection(line))
                            submodule = new Submodule();

                        continue;
                    }

                    // Keys that appear before the first submodule header are skipped.
                    if (submodule == null)
                        continue;

                    // For the lines [submodule "lib"], "path = lib ; note" and "url = ../lib.git",
                    // this yields Path "lib" and Url "../lib.git".
                    if (IsPathField(line))
                    {
                        submodule.Path = GetFieldValue(line);
                        continue;
                    }

                    if (IsUrlField(line))
                    {
                        submodule.Url = GetFieldValue(line);
                        continue;
                    }
                }

                // The last section has no following header to close it, so it is added here.
                if (submodule != null)
                    submodules.Add(submodule);
            }

            return submodules;
        }

        static void WriteSubmodule(Submodule submodule, StreamWriter writer)
        {
            writer.WriteLine(SUBMODULE_SECTION_WRITABLE_FORMAT, submodule.Path);
            writer.WriteLine(FIELD_WRITABLE_FORMAT, PATH_FIELD_KEY, submodule.Path);
            writer.WriteLine(FIELD_WRITABLE_FORMAT, URL_FIELD_KEY, submodule.Url);
        }

        static bool IsSubmoduleSection(string line)
        {
            // Skips the bracket and any spaces after it, so "[ submodule" also counts as a
            // submodule section.
            string sectionInternal = line.Substring(1).TrimStart();
            return sectionInternal.StartsWith(SUBMODULE_SECTION_PREFIX);
        }

        static bool IsPathField(string line)
        {
            return line.StartsWith(PATH_FIELD_KEY);
        }

        static bool IsUrlField(string line)
        {
            return line.StartsWith(URL_FIELD_KEY);
        }

        static string GetFieldValue(string line)
        {
            // A key line without an equal sign gives an empty value.
            int equalSignPosition = line.IndexOf(FIELD_SEPARATOR);
            if (equalSignPosition < 0)
                return string.Empty;

            int start = equalSignPosition + 1;

            // Cuts the value at the first ';' or '#' after the equal sign, so "path = lib # old"
            // yields "lib".
            int startSingleLineComment = line.IndexOfAny(new char[]
                { COMMENT_PREFIX_I, COMMENT_PREFIX_II}, start);

            if (startSingleLineComment < 0)
            {
                return line.Substring(start).Trim();
            }

            return line.Substring(start, startSingleLineComment - start).Trim();
        }

        static bool IsSectionHeader(string line)
        {
            return line[0] == SECTION_BEGIN_TOKEN;
        }
    }
}
