/*
 * Extracts a Java major version as an int from version output, returning -1 when nothing can be
 * read. Lines are scanned in order, and the first quoted version found decides the result.
 */
using System;
using System.Text.RegularExpressions;

namespace Codice.CM.SemanticMerge
{

    public static class JavaVersionParser
    {
        public static int ParseVersion(string javaVersionOutput)
        {
            if (String.IsNullOrEmpty(javaVersionOutput))
                return INVALID_VERSION;

            string[] javaVersionLines =
                javaVersionOutput.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

            foreach (string javaVersionLine in javaVersionLines)
            {
                string version = TryExtractVersion(javaVersionLine);

                if (!String.IsNullOrEmpty(version))
                    return ParseVersionLine(version);
            }

            return INVALID_VERSION;
        }

        static string TryExtractVersion(string line)
        {
            // Captures the quoted digits before a closing quote or underscore: "1.8.0_181" gives
            // 1.8.0, "11.0.2" gives 11.0.2, and "17" gives 17.
            Regex regex = new Regex("\"(?<version>[0-9]+(\\.[0-9]+\\.[0-9]+)*)(?=_|\")");
            Match match = regex.Match(line);

            // A failed match yields an empty string, so the caller moves on to the next line.
            return (match.Groups["version"]).ToString();
        }

        static int ParseVersionLine(string versionLine)
        {
            // A bare major such as 17 becomes 17.0.0 so that Version.TryParse accepts it.
            if (!versionLine.Contains("."))
                versionLine += ".0.0";

            Version parsedVersion;

            if (!Version.TryParse(versionLine, out parsedVersion))
                return INVALID_VERSION;

            // Old-style numbering puts the real version second: 1.8.0 gives 8, while 11.0.2 gives
            // 11.
            if (parsedVersion.Major != 1)
                return parsedVersion.Major;

            return parsedVersion.Minor;
        }

        const int INVALID_VERSION = -1;
    }
}
