/*
 * Parses one user=email line of the email-mapping section and stores it in the GitConfig.
 */
using System;

namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    internal static class EmailMappingParser
    {
        internal static void ReadUserEmail(string line, GitConfig config)
        {
            // The line splits at the first '=': "dev = dev@host" gives user "dev" and email
            // "dev@host", and any further '=' stays in the email.
            int equalIndex = line.IndexOf(EMAIL_SEPARATOR);
            if (equalIndex < 0)
                throw new Exception(String.Format(
                    "Ivalid user-email mapping. Line:{0}", line));

            string user = GetUser(line, equalIndex);
            string email = GetEmail(line, equalIndex + 1);

            config.AddMailMapping(user, email);
        }

        static string GetUser(string line, int endUserFieldIndex)
        {
            // A leading '=' gives an empty user and a trailing one gives an empty email (checked
            // in GetEmail); neither is rejected.
            if (endUserFieldIndex == 0)
                return string.Empty;

            return line.Substring(0, endUserFieldIndex).TrimEnd();
        }

        static string GetEmail(string line, int initEmailFieldIndex)
        {
            if (initEmailFieldIndex >= line.Length)
                return string.Empty;

            return line.Substring(initEmailFieldIndex).TrimStart();
        }

        const string EMAIL_SEPARATOR = "=";
    }
}
