/*
 * Starts external tools described by a command string, either blocking until they exit or
 * returning at once with an optional callback on exit. Both paths substitute variables, split the
 * result into program and arguments through ToolCommandParser, and log it. They then build a
 * process with a visible window and start it, retrying from the application folder when the plain
 * program name fails to start.
 */
using System;
using System.Diagnostics;
using System.IO;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    public static class ToolExecutor
    {
        public delegate void Operation();

        public static int ExecuteToolWaitForExit(string tool, ToolVariables vars)
        {
            ToolCommand toolCommand = GetToolCommand(tool, vars);

            return RunWaitForExit(
                toolCommand.Program,
                toolCommand.Arguments);
        }

        public static void ExecuteTool(string tool, ToolVariables vars,
            Operation afterExitOperationDelegate)
        {
            ToolCommand toolCommand = GetToolCommand(tool, vars);

            Run(toolCommand.Program, toolCommand.Arguments,
                afterExitOperationDelegate);
        }

        static int RunWaitForExit(string program, string args)
        {
            Process p = BuildProcess(program, args);

            try
            {
                StartExecution(p, program);

                // Blocks the caller until the tool exits; the exit code is read before the finally
                // block closes the process.
                p.WaitForExit();

                return p.ExitCode;
            }
            finally
            {
                if (p != null)
                    p.Close();
            }
        }

        static void Run(string program, string args,
            Operation afterExitOperationDelegate)
        {
            Process p = BuildProcess(program, args);

            // Without EnableRaisingEvents the Exited event would not fire; the handler is attached
            // before Start so a quick exit is not missed.
            p.EnableRaisingEvents = true;
            p.Exited +=
                (o, item) =>
                {
                    // The process is closed only after the callback returns.
                    if (afterExitOperationDelegate != null)
                        afterExitOperationDelegate();

                    p.Close();
                };

            StartExecution(p, program);
        }

        static Process BuildProcess(string program, string args)
        {
            Process result = new Process();

            result.StartInfo.FileName = program;
            result.StartInfo.Arguments = args;
            result.StartInfo.CreateNoWindow = false;
            return result;
        }

        static void StartExecution(Process p, string program)
        {
            try
            {
                p.Start();
            }
            catch (Exception)
            {
                // Any start failure triggers one retry with the program resolved under the
                // application path; a second failure propagates to the caller.
                p.StartInfo.FileName = Path.Combine(
                    Config.GetAppPath(), program);
                p.Start();
            }
        }

        static ToolCommand GetToolCommand(string tool, ToolVariables vars)
        {
            string resolvedTool = tool;

            // Without vars, the tool string is parsed as given.
            if (vars != null)
                resolvedTool = vars.ReplaceVars(resolvedTool);

            ToolCommand result = ToolCommandParser.GetToolCommand(resolvedTool);

            mLog.InfoFormat(
                "About to execute external tool: {0} {1}",
                result.Program, result.Arguments);

            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("ToolExecutor");
    }
}
