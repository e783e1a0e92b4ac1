/*
 * Parses a space-separated admin command string and dispatches it. The first word picks the
 * command and the rest goes to ReadonlyCommand, or is split once more for BackupModeCommand. A
 * null, empty or unknown first word ends in a CmException.
 */
using System;

using Codice.CM.Common;

using PlasticPipe.Server;
using Codice.CM.Data;
using Codice.Utils;

namespace Codice.CM.Server.AdminCommands
{
    internal static class AdminCommandExecutor
    {
        internal static string ExecuteCommand(string command)
        {
            string action = GetNextParameter(command);
            if (action != null)
            {
                switch (action)
                {
                    case "readonly":
                        // The action must be followed by a space and an argument; a bare
                        // "readonly" makes Substring run past the end and throw.
                        return ReadonlyCommand.Execute(command.Substring(action.Length + 1));
                    case "backup":
                        // Example: "backup enter my repo" gives parameters "enter my repo",
                        // backupAction "enter" and repositoryName "my repo", so spaces inside the
                        // repository name are kept.
                        string parameters = command.Substring(action.Length + 1);

                        string backupAction = GetNextParameter(parameters);
                        string repositoryName = parameters.Substring(backupAction.Length + 1);

                        return BackupModeCommand.Execute(backupAction, repositoryName);
                }
            }

            throw new CmException("ADMIN_COMMAND_NOT_VALID", command);
        }

        static string GetNextParameter(string command)
        {
            if (string.IsNullOrEmpty(command))
                return command;

            int firstSpaceIndex = command.IndexOf(' ');
            // A leading space (index 0) or no space at all returns the whole string unchanged.
            return firstSpaceIndex > 0 ? command.Substring(0, firstSpaceIndex) : command;
        }
    }
}
