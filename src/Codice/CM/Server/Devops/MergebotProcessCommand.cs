/*
 * Turns a mergebot command line into a process file name and an argument string, resolving
 * "${builtIn}" paths through BuiltInVar.
 */
using System.IO;

namespace Codice.CM.Server.Devops
{
    public static class MergebotProcessCommand
    {
        public static string GetFileName(string devopsPath, string command)
        {
            return BuiltInVar.GetBuiltInExecPath(
                devopsPath, ParseCommand.GetFileName(command));
        }

        public static string GetArguments(
            string devopsPath, string command, string name, string apiKey,
            string websocketServer, string apiServer)
        {
            string arguments = ParseCommand.GetArguments(command);

            if (arguments != string.Empty)
                arguments += " ";

            // The connection settings are appended after any arguments from the command, and the
            // name and API key are wrapped in double quotes.
            arguments += string.Format("--websocket {0} --restapi {1} --name \"{2}\" --apikey \"{3}\"",
                websocketServer, apiServer, name, apiKey);

            string fileName = ParseCommand.GetFileName(command);
            if (!BuiltInVar.IsBuiltInPath(fileName))
                return arguments;

            // Built-in bots also get their folder under devops\builtin, so
            // "${builtIn}\bot\bot.exe" with "C:\devops" adds --basepath "C:\devops\builtin\bot".
            arguments += " --basepath \"" +
                Path.GetDirectoryName(
                    BuiltInVar.Replace(devopsPath, fileName)) +
                "\"";

            return arguments;
        }
    }
}
