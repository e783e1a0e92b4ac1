/*
 * Runs external commands through ThreadRunner and reports their exit code, captured text or file
 * output. Each execute method follows the same sequence: build a ThreadRunner, call Start, block
 * in Wait, and only then read ExitCode, Output or Error. When no working directory is given, the
 * system temp folder is used. ExecuteComandWithRetries sits on top of the string-result path. It
 * turns a nonzero exit code into an exception through CommandResultParser and retries with a cubic
 * back-off up to MAX_RETRIES times.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

using Codice.Logger;
using Codice.LogWrapper;

namespace Codice.Utils
{
    /// <summary>
    /// Holds the text and exit code of one finished command. Null output or error becomes an empty
    /// string, so CommandResultParser can compare Error with string.Empty and concatenate without
    /// null checks.
    /// </summary>
    public class ProcessResult
    {
        public string Output;
        public string Error;
        public int ErrorCode;

        public ProcessResult(string output, string error, int errorcode)
        {
            Output = output != null ? output : String.Empty;
            Error = error != null ? error : String.Empty;
            ErrorCode = errorcode;
        }
    }

    public class CmdRunner
    {
        public static bool TestExecutable(string[] command)
        {
            // This overload uses the current directory, unlike the execute methods, which default
            // to the temp folder.
            return TestExecutable(command, Environment.CurrentDirectory);
        }

        /// <summary>
        /// Reports only whether the process can be started. If it is still running right after
        /// Start it is killed. Any exception from Start or Kill gives false, and the process is
        /// closed and disposed in every case.
        /// </summary>
        public static bool TestExecutable(string[] command, string path)
        {
            Process proc = ThreadRunner.GetCommonProcess(command, path);

            try
            {
                proc.Start();

                if (!proc.HasExited)
                    proc.Kill();
            }
            catch
            {
                return false;
            }
            finally
            {
                proc.Close();
                proc.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Appends a space after each argument, e.g. {"cm", "status"} gives "cm status " with a
        /// trailing space. Null gives an empty string. It is used for the debug log.
        /// </summary>
        public static string GetCommandText(string[] command)
        {
            if (command == null)
                return String.Empty;

            string result = String.Empty;

            foreach (string param in command)
                result += param + " ";

            return result;
        }

        public static int ExecuteCommandWithResult(
            string[] command)
        {
            return ExecuteCommandWithResult(
                command, Path.GetTempPath());
        }

        public static int ExecuteCommandWithResult(
            string[] command,
            string workingDirectory)
        {
            ThreadRunner threadRunner = new ThreadRunner(
                command,
                workingDirectory,
                false,
                string.Empty);

            threadRunner.Start();
            // Wait must come after Start and before ExitCode is read, because the exit code is
            // only taken once Wait has returned.
            threadRunner.Wait();

            return threadRunner.ExitCode;
        }

        public static int ExecuteCommandWithResult(
            string[] command,
            string workingDirectory,
            bool bNoOutput)
        {
            ThreadRunner threadRunner = new ThreadRunner(
                    command, workingDirectory, bNoOutput, string.Empty );

            threadRunner.Start();
            threadRunner.Wait();

            return threadRunner.ExitCode;
        }

        public static int ExecuteCommandWithTimeout(
            string[] command,
            string path,
            int milisecs)
        {
            ThreadRunner threadRunner = new ThreadRunner(
                command,
                path,
                milisecs);

            threadRunner.Start();
            threadRunner.Wait();

            return threadRunner.ExitCode;
        }

        public static ProcessResult ExecuteCommandWithStringResult(
            string[] command)
        {
            return ExecuteCommandWithStringResult(
                command, Path.GetTempPath());
        }

        public static ProcessResult ExecuteCommandWithStringResult(
            string[] command,
            string workingDirectory)
        {
            return ExecuteCommandWithStringResult(
                command, workingDirectory, string.Empty);
        }

        public static ProcessResult ExecuteCommandWithStringResult(
            string[] command,
            string workingDirectory,
            string input)
        {
            mLog.DebugFormat("Going to execute {0}", GetCommandText(command));
            // The start tick is taken before the try block so that the finally block can log the
            // elapsed time even when ThreadRunner throws.
            int startTime = Environment.TickCount;

            try
            {
                ThreadRunner threadRunner = new ThreadRunner(
                    command,
                    workingDirectory,
                    false,
                    input);

                threadRunner.Start();
                threadRunner.Wait();

                return new ProcessResult(threadRunner.Output,
                                         threadRunner.Error,
                                         threadRunner.ExitCode);

            }
            finally
            {
                mLog.DebugFormat("Executed in {0} ms", Environment.TickCount - startTime);
            }
        }

        public static int ExecuteCommandWithFileOutput(
            string[] command, string outputFilename)
        {
            return ExecuteCommandWithFileOutput(
                command, Path.GetTempPath(), outputFilename);
        }

        /// <summary>
        /// The command's output goes to outputFilename, and only the exit code is returned.
        /// </summary>
        public static int ExecuteCommandWithFileOutput(
            string[] command, string workingDirectory,
            string outputFilename)
        {
            ThreadRunner threadRunner = new ThreadRunner(
                    command, workingDirectory, null, outputFilename);

            threadRunner.Start();
            threadRunner.Wait();

            return threadRunner.ExitCode;
        }

        /// <summary>
        /// The exit code comes back through the ref parameter and the output text as the return
        /// value. RegexForDuplicates is passed unchanged to ThreadRunner.
        /// </summary>
        public static string ExecuteCommandWithStringResultCheckDuplicates(
            string[] command,
            string path,
            string RegexForDuplicates,
            ref int cmdResult)
        {
            ThreadRunner threadRunner = new ThreadRunner(
                command,
                path,
                RegexForDuplicates);

            threadRunner.Start();
            threadRunner.Wait();

            cmdResult = threadRunner.ExitCode;

            return threadRunner.Output;
        }

        /// <summary>
        /// Makes one attempt plus up to MAX_RETRIES retries, so six in all. A failure is either an
        /// exception or a nonzero exit code rejected by CheckCommandResult. After failures 1 to 5
        /// it sleeps 100, 800, 2700, 6400 and 12500 ms, which is 22.5 s in total. The sixth failure
        /// is rethrown.
        /// </summary>
        public static string ExecuteComandWithRetries(string[] command)
        {
            int retries = 0;

            while (true)
            {
                try
                {
                    ProcessResult cmdResult = ExecuteCommandWithStringResult(command);

                    CommandResultParser.CheckCommandResult(command, cmdResult);

                    return cmdResult.Output;
                }
                catch (Exception e)
                {
                    if (retries >= MAX_RETRIES)
                        throw;

                    retries++;

                    // The log line reads, for example, "<message>(TRY: 3)<stack trace>".
                    mLog.Warn(e.Message + RETRY_TAG + retries + ")" + e.StackTrace);

                    Thread.Sleep(GetWaitTime(retries));
                }
            }
        }

        /// <summary>
        /// Returns a wait in milliseconds that grows with the cube of the retry count: 100 * r³. So
        /// r = 1 gives 100, r = 2 gives 800 and r = 5 gives 12500. A count of 0 is treated as 1.
        /// </summary>
        public static int GetWaitTime(int retries)
        {
            if (retries == 0)
                retries++;

            return 100 * (retries * retries * retries);
        }

        const string RETRY_TAG = "(TRY: ";

        public const int MAX_RETRIES = 5;

        static readonly ILog mLog = LogManager.GetLogger("CmdRunner");
    }
}
