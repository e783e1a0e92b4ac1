/*
 * Reads sections from a plain-text help file in which each section starts with a line "== key =="
 * and runs until the next line starting with "== ". TryLoadKey returns a section's whole text,
 * LoadKey turns a miss into a message, and LoadTagValueFromKey pulls the text between a start and
 * an end tag inside a section, which the title and reference helpers use. Every call opens and
 * scans the file again from the start; nothing is cached.
 */
using System;
using System.IO;
using System.Text;

namespace Codice.CM.Common
{
    public class HelpKeyLoader
    {
        /// <summary>
        /// Uses markers to search key and then load it
        /// Used to exclude versioning related info from plugin help file
        /// There is no index or something else, we assume only a few keys will be extracted
        /// </summary>
        /// <param name="file"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string LoadKey(string file, string key)
        {
            string result;
            // A miss yields a readable message instead of an exception, though a missing file
            // still throws from TryLoadKey.
            if (!TryLoadKey(file, key, out result))
                return string.Format("Key [{0}] not found in {1}", key, file);

            return result;
        }

        public static bool TryLoadKey(string file, string key, out string content)
        {
            content = string.Empty;
            // For key "add" the header is "== add ==", matched against each line with its leading
            // whitespace trimmed.
            string keyStart = KEY_START + key + KEY_END;
            // Opened outside the try, so an open failure propagates; once it is open, the finally
            // closes it even if reading throws.
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);

            try
            {
                StringBuilder result = null;
                using (StreamReader sr = new StreamReader(fs))
                {
                    string inputline;
                    while ((inputline = sr.ReadLine()) != null)
                    {
                        // The header test runs first, so a repeat of the same header while
                        // collecting starts a fresh buffer and drops what was gathered.
                        if (inputline.TrimStart().StartsWith(keyStart))
                            result = new StringBuilder();
                        else if (result != null)
                        {
                            // Any other line starting with "== " ends the section; lines before
                            // the header are skipped because result is still null.
                            if (IsDifferentKey(key, inputline))
                                break;

                            // Trailing whitespace is removed and AppendLine ends each line with
                            // Environment.NewLine.
                            result.AppendLine(inputline.TrimEnd());
                        }
                    }
                }

                // Null means the header never appeared; a header with no body gives an empty
                // string and true.
                if (result == null)
                    return false;

                content = result.ToString();
                return true;
            }
            finally
            {
                fs.Close();
            }
        }

        public static string LoadTitleFromKey(string file, string key)
        {
            return LoadTagValueFromKey(file, key, TITLE_START, TITLE_END);
        }

        public static string LoadReferenceFromKey(string file, string key)
        {
            return LoadTagValueFromKey(file, key, REFERENCE_START, REFERENCE_END);
        }

        public static string LoadTagValueFromKey(string file, string key, string startTag, string endTag)
        {
            // searches for a tag that looks like
            // <startTag>tagValue(could be also multiline)</endTag>
            // in the same way as LoadKey and returns the content inside the tags.
            // If there are mulitiple tags with the same name, only the first one is returned.
            string keyStart = KEY_START + key + KEY_END;
            bool isFound = false;
            StringBuilder currentBlock = null;
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    string inputline;
                    while ((inputline = sr.ReadLine()) != null)
                    {
                        // Same header match as TryLoadKey, but a repeated header only sets the
                        // flag again and does not clear a started block.
                        if (inputline.TrimStart().StartsWith(keyStart))
                            isFound = true;
                        else if (isFound)
                        {
                            if (IsDifferentKey(key, inputline))
                                break;

                            // A start tag opens a new block, dropping an earlier one that had no
                            // end tag; whole lines are kept, including text around the tags.
                            if (inputline.Contains(startTag))
                                currentBlock = new StringBuilder();
                            if (currentBlock != null)
                            {
                                currentBlock.AppendLine(inputline);
                                // Checked after appending, so a line holding both tags closes the
                                // block at once; only the first complete tag is used.
                                if (inputline.Contains(endTag))
                                    break;
                            }
                        }
                    }
                }
            }
            // Null when the key or the start tag is missing; with no end tag the block runs to the
            // end of the section.
            if (currentBlock == null)
                return null;            
            return ExtractValue(currentBlock.ToString(), startTag, endTag);
        }

        private static string ExtractValue(string inputline, string startTag, string endTag)
        {
            // Takes the text after the first start tag up to the first end tag, or to the end:
            // "[title]Add" + NewLine + "files[/title]" gives "Add files" once the line breaks are
            // joined with spaces.
            string foundPattern = inputline.Trim();

            int patternStart = foundPattern.IndexOf(startTag) + startTag.Length;

            int patternEnd = foundPattern.IndexOf(endTag);
            if (patternEnd == -1)
                patternEnd = foundPattern.Length;

            foundPattern = foundPattern.Substring(patternStart, patternEnd - patternStart);

            return string.Join(" ", foundPattern.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        static bool IsDifferentKey(string key, string line)
        {
            string lineStr = line.Trim();
            // The trimmed line is compared with the bare key, not the "== key ==" header, so
            // nearly every line starting with "== " counts as a different key.
            return lineStr.StartsWith(KEY_START) && lineStr != key;
        }

        /// <summary>
        /// KEY_START also serves on its own as the section boundary prefix in IsDifferentKey.
        /// </summary>
        const string KEY_START = "== ";
        const string KEY_END = " ==";

        const string TITLE_START = "[title]";
        const string TITLE_END = "[/title]";

        const string REFERENCE_START = "[reference]";
        const string REFERENCE_END = "[/reference]";
    }
}
