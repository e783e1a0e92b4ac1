/*
 * Splits a command string into executable and arguments: a leading double quote means the
 * executable runs to the next quote, otherwise it runs to the first space. A malformed quoted
 * command throws.
 */
using System;
using Codice.Utils;

namespace Codice.CM.Server.Devops
{
    public static class ParseCommand
    {
        public static string GetFileName(string command)
        {
            int pos;
            if (command[0] != '"')
            {
                int spacePos = command.IndexOf(' ');
                if (spacePos != -1)
                    return command.Substring(0, spacePos);
                return command;
            }

            pos = command.IndexOf('"', 1);
            if (pos == -1)
                throw new Exception(string.Format("Command '{0}' malformed.", command));

            return command.Substring(1, pos - 1);
        }

        /// <summary>
        /// For "C:\my bot\b.exe" -v 1 the space search starts at the closing quote and returns -v
        /// 1. With nothing after the executable the result is empty. An empty command throws at
        /// command[0].
        /// </summary>
        public static string GetArguments(string command)
        {
            int pos = 0;
            if (command[0] == '"')
            {
                pos = command.IndexOf('"', 1);
                if (pos == -1)
                    throw new Exception(string.Format("Command '{0}' malformed.", command));
            }

            int spacePos = command.IndexOf(' ', pos);
            if (spacePos != -1)
                return command.Substring(spacePos + 1);
            return string.Empty;
        }
    }
}
