/*
 * Runs a command through ProcessWithAsyncReader on its own thread so the caller can wait for
 * completion separately. The constructor chain fixes the options: output capture, duplicate-line
 * pattern, output file, timeout and stdin text. Start launches Run on the thread, and Wait returns
 * once Run's finally block marks the shared finished lock. Results come back through the Output,
 * Error and ExitCode fields, which hold final values only after Wait returns. GetCommonProcess
 * builds the base Process from a command array for ProcessWithAsyncReader.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.Utils
{
    internal class ThreadRunner
    {
        internal string Output;
        internal string Error;
        internal int ExitCode;

        /// <summary>
        /// Captures output into outputFileName unless a duplicate pattern is given, which takes
        /// priority.
        /// </summary>
        internal ThreadRunner(string[] command, string path,
            string RegexForDuplicates, string outputFileName) :
            this(command, path, RegexForDuplicates)
        {
            mFileOutput = outputFileName;
        }

        internal ThreadRunner(
            string[] command, string path,
            string RegexForDuplicates) :
            this(command, path, false, string.Empty)
        {
            mRegexForDuplicates = RegexForDuplicates;
        }

        /// <summary>
        /// Timed runs never capture output; Run waits at most milisecs for exit.
        /// </summary>
        internal ThreadRunner(string[] command, string path, int milisecs) :
            this(command, path, true, string.Empty)
        {
            mTimeout = milisecs;
            mbHasTimeout = true;
        }

        internal ThreadRunner(
            string[] command, string path,
            bool bNoOutput, string input)
        {
            // The working directory is created if missing so the process can start in it.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            mInput = input;

            mCommand = command;
            mFinishedLock = new FinishedLock();
            mPath = path;

            mbNoOutput = bNoOutput;

            // The thread is only created here; Start must be called to run the command.
            mThread = new Thread(Run);
        }

        internal void Run()
        {
            ProcessWithAsyncReader asyncProc = new ProcessWithAsyncReader(
                mCommand, mPath, mbNoOutput,
                mRegexForDuplicates, mFileOutput, mInput);
            try
            {
                asyncProc.Start();

                if (mbHasTimeout)
                {
                    ExitCode = asyncProc.WaitForExit(mTimeout);
                }
                else
                {
                    ExitCode = asyncProc.WaitForExit();
                }

                // Output stays null when capture is off.
                if (!mbNoOutput)
                    Output = asyncProc.GetOutput();
            }
            catch (Exception ex)
            {
                Error = string.Format("Error executing command '{0}': {1}",
                    CmdRunner.GetCommandText(mCommand), ex.Message);

                mLog.ErrorFormat(
                    "{0}{2}Exception type: {1}",
                    Error, ex.GetType(), Environment.NewLine);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);

                // Failure to start or wait is reported as exit code 1 with the exception message
                // in Error.
                ExitCode = 1;
            }
            finally
            {
                // Captured stderr is appended to Error only for non-zero exit codes, after any
                // exception message.
                if (ExitCode != 0)
                {
                    string errorFromAsyncProc = asyncProc.GetError();
                    Error = string.IsNullOrEmpty(Error) ? errorFromAsyncProc :
                        Error + Environment.NewLine + errorFromAsyncProc;
                }

                asyncProc.Close();
                // Marking finished comes last so Wait returns only after all result fields are
                // set.
                mFinishedLock.SetFinished();
            }
        }

        internal void Start()
        {
            mThread.Start();
        }

        /// <summary>
        /// Polls every 100 ms with no time limit.
        /// </summary>
        internal void Wait()
        {
            while (!mFinishedLock.IsFinished())
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// command[0] is the executable and the remaining items become the argument string.
        /// </summary>
        internal static Process GetCommonProcess(string[] command, string path)
        {
            mLog.DebugFormat("Executing command: {0} in path {1}",
                CmdRunner.GetCommandText(command), path);

            Process process = new Process();
            process.StartInfo.FileName = command[0];
            process.StartInfo.WorkingDirectory = path;
            process.StartInfo.Arguments = EscapeArgs(GetArguments(command));
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = false;
            process.StartInfo.RedirectStandardError = false;
            // The child starts with an empty MONO_PATH instead of inheriting this process's value.
            process.StartInfo.EnvironmentVariables["MONO_PATH"] = string.Empty;

            return process;
        }

        /// <summary>
        /// Items are joined with a trailing space: {"cm", "status", "-s"} gives "status -s ".
        /// </summary>
        static string GetArguments(string[] command)
        {
            string args = string.Empty;
            if (command.Length <= 1)
                return args;

            for (int i = 1; i < command.Length; i++)
                args += command[i] + " ";

            return args;
        }

        /// <summary>
        /// Outside Windows every '#' is escaped as "\#".
        /// </summary>
        static string EscapeArgs(string args)
        {
            return PlatformIdentifier.IsWindows() ?
                args : args.Replace("#", "\\#");
        }

        string[] mCommand;
        string mPath;
        bool mbNoOutput;
        bool mbHasTimeout;
        int mTimeout;
        Thread mThread;
        string mFileOutput;
        string mRegexForDuplicates;
        FinishedLock mFinishedLock;
        string mInput;

        static readonly ILog mLog = LogManager.GetLogger("CmdRunner");
    }
}
