/*
 * Splits a tool command line into program and arguments, and builds or checks a tool path that
 * falls back to the application folder.
 */
using System.IO;

using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    public class ToolCommand
    {
        public string Program { get; set; }
        public string Arguments { get; set; }

        public ToolCommand()
        {
            Program = string.Empty;
            Arguments = string.Empty;
        }
    }

    public static class ToolCommandParser
    {
        /// <summary>
        /// Null, empty or whitespace input gives empty Program and Arguments. A leading double or
        /// single quote becomes the delimiter and is skipped; otherwise a space splits. For "C:\My
        /// Tool\t.exe" -a the Program is C:\My Tool\t.exe and the Arguments are -a, while tool -x y
        /// yields tool and -x y. Without a second delimiter the whole trimmed string becomes the
        /// program.
        /// </summary>
        public static ToolCommand GetToolCommand(string args)
        {
            ToolCommand command = new ToolCommand();

            if (args == string.Empty || args == null)
                return command;

            args = args.Trim();

            if (args.Length == 0)
                return command;

            char delim = ' ';
            int iIndexToReadFrom = 0;
            char firstChar = GetStartChar(args);

            if(Escaped(firstChar))
            {
                delim = firstChar;
                iIndexToReadFrom = 1;
            }

            // The search starts at 1 so that a leading quote is not taken as its own closing
            // delimiter.
            int index = args.IndexOf(delim, 1);

            if (index == -1)
            {
                command.Program = args;
                return command;
            }

            command.Program = args.Substring(iIndexToReadFrom, index - iIndexToReadFrom).Trim();
            command.Arguments = args.Substring(index + 1).Trim();
            return command;
        }

        /// <summary>
        /// Returns null for a blank command. Otherwise it returns the resolved path in double
        /// quotes followed by a space and the options.
        /// </summary>
        public static string GetToolCommand(string command, string options)
        {
            if (string.IsNullOrWhiteSpace(command))
                return null;

            string programPath = GetToolPath(command);

            // Escape ".
            return string.Format(
                "\"{0}\" {1}",
                programPath,
                options);

        }

        public static bool IsValidToolPath(string command)
        {
            string programPath = GetToolPath(command);

            return ToolPathExists(programPath);
        }

        /// <summary>
        /// An existing path, with or without .exe, is used as given. Anything else is joined to the
        /// application folder without checking that the joined path exists.
        /// </summary>
        static string GetToolPath(string command)
        {
            if (ToolPathExists(command))
                return command;

            return Path.Combine(Config.GetAppPath(), command);
        }

        /// <summary>
        /// Accepts the exact file, or the same name with .exe appended.
        /// </summary>
        static bool ToolPathExists(string command)
        {
            return File.Exists(command) ||
                   File.Exists(command + EXECUTABLE_EXT);
        }

        static char GetStartChar(string args)
        {
            return args[0];
        }

        static bool Escaped(char c)
        {
            return c == '\"' || c == '\'';
        }

        const string EXECUTABLE_EXT = ".exe";
    }
}
