/*
 * Builds the executable path and argument string for a plug from its definition's command. The
 * executable part goes through BuiltInVar, and the user's own arguments come first. The server,
 * name and API key follow, plus a --basepath for built-in paths. Name, API key and base path are
 * escaped for use inside double quotes.
 */
using System;
using System.IO;
using System.Text;

using Enumerable = System.Linq.Enumerable;

namespace Codice.CM.Server.Devops
{
    public static class PlugProcessCommand
    {
        public static string GetFileName(string devopsPath, string command)
        {
            string rawFileName = ParseCommand.GetFileName(command);

            return BuiltInVar.GetBuiltInExecPath(devopsPath, rawFileName);
        }

        public static string GetArguments(
            string devopsPath, string command, string name, string apiKey, string websocketServer)
        {
            string userArguments = ParseCommand.GetArguments(command);
            if (userArguments != string.Empty)
                userArguments += " ";

            // The server value is inserted as is, without quotes. A name such as my "bot" becomes
            // --name "my \"bot\"".
            userArguments += string.Format("--server {0} --name \"{1}\" --apikey \"{2}\"",
                            websocketServer, EscapeQuotedArgument(name), EscapeQuotedArgument(apiKey));

            string rawFileName = ParseCommand.GetFileName(command);
            if (!BuiltInVar.IsBuiltInPath(rawFileName))
                return userArguments;

            userArguments += " --basepath \"" +
                             EscapeQuotedArgument(Path.GetDirectoryName(BuiltInVar.Replace(devopsPath, rawFileName))) + "\"";
            return userArguments;
        }

        /// <summary>
        /// Backslashes are literal unless they come before a quote. A run of them before a quote is
        /// doubled plus one, and a trailing run is doubled because the closing quote follows. For
        /// example a\"b becomes a\\\"b and C:\dir\ becomes C:\dir\\. Null or empty values come back
        /// unchanged.
        /// </summary>
        static string EscapeQuotedArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder result = new StringBuilder(value.Length);
            int backslashes = 0;

            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                    result.Append('\\', backslashes * 2 + 1);
                else
                    result.Append('\\', backslashes);

                backslashes = 0;
                result.Append(c);
            }

            result.Append('\\', backslashes * 2);
            return result.ToString();
        }
    }
}
