/*
 * Starts an external parser as a long-lived child process and exchanges parse requests with it
 * line by line over standard input and output. Initialize launches the process with the arguments
 * "<parser command> shell \"<flag path>\"". It then polls until the process creates that flag
 * file, and stores the process and runner info only when that succeeds. SendFileToParse restarts
 * the process if it is missing or has exited, writes three lines (code path, encoding name,
 * descriptor path) and reads a single reply line. End sends "end" and waits for the process to
 * exit. A static lock serializes start-up and each request/reply pair across all instances.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    // ReSharper disable once InconsistentNaming
    public class ExternalParserRunner : IParserRunner
    {
        /// <summary>
        /// Outcome of a start attempt; Init turns any result other than Ok into an
        /// ExternalParserException that carries ErrorMessage.
        /// </summary>
        protected class ExecutionResult
        {
            internal ResultType Result;
            internal string ErrorMessage;

            internal enum ResultType
            {
                Ok,
                ProcessError,
                /// <summary>
                /// ProcessError is produced only when the executable cannot be found;
                /// ExecutionError covers a timeout, an early exit or any other exception during
                /// start-up.
                /// </summary>
                ExecutionError,
            }
        }

        /// <summary>
        /// Static, so one request's write and its reply read cannot interleave with another
        /// instance's; Initialize takes it again while SendFileToParse already holds it, which
        /// works because Monitor locks are re-entrant on the same thread.
        /// </summary>
        static object mLock = new object();

        const string DETAILED_EXECUTION_ERROR = "There was an error starting the parser: {0}";
        const string FLAG_ERROR = "The external parser didn't remove the .flag file after a reasonable amount of time.";
        const string EXTERNAL_PARSER_MISSING_ERROR = "The external parser couldn't be found. Please review the configured path.";

        static readonly ILog mLog = LogManager.GetLogger("JParserRunner");

        /// <summary>
        /// mRunnerInfo and mCmdProc are assigned together, and only after a successful start, so
        /// EnsureProcessIsRunning can restart with the same settings.
        /// </summary>
        ParserRunnerInfo mRunnerInfo;
        Process mCmdProc;
        /// <summary>
        /// Fallback that Init uses when it is given null.
        /// </summary>
        ParserRunnerInfo mDefaultRunnerInfo;

        public void SetDefaultRunnerInfo(ParserRunnerInfo runnerInfo)
        {
            mDefaultRunnerInfo = runnerInfo;
        }

        public void Init(ParserRunnerInfo runnerInfo)
        {
            ExecutionResult result = Initialize(runnerInfo ?? mDefaultRunnerInfo);

            if (result.Result == ExecutionResult.ResultType.Ok)
                return;

            throw new ExternalParserException(result.ErrorMessage);
        }

        /// <summary>
        /// Returns true only when the reply line is exactly "OK"; any other text, or null at end of
        /// stream, gives false.
        /// </summary>
        public bool SendFileToParse(String codeFile, Encoding encoding, String descriptorFile)
        {
            string resultText = null;
            lock (mLock)
            {
                // If start-up fails, Init throws ExternalParserException, which propagates out of
                // this method while the lock is released by the lock statement.
                EnsureProcessIsRunning(mCmdProc, mRunnerInfo);

                // previous parsers could generate garbage in the stdout
                // so let's flush it before sending the file to parse
                mCmdProc.StandardOutput.DiscardBufferedData();
                // - Sends the file to parse and the file to store the descriptor
                mCmdProc.StandardInput.WriteLine(codeFile);
                // The encoding travels by its web name, e.g. "utf-8" for UTF-8.
                mCmdProc.StandardInput.WriteLine(encoding.WebName);
                mCmdProc.StandardInput.WriteLine(descriptorFile);
                // Without the flush the lines could stay buffered while ReadLine below blocks
                // waiting for a reply.
                mCmdProc.StandardInput.Flush();

                // - Waits until the descriptor is generated
                resultText = mCmdProc.StandardOutput.ReadLine();
            }

            if (resultText == "OK")
                return true;

            return false;
        }

        /// <summary>
        /// A failed write of "end" is only printed, so the method still waits for and releases the
        /// process.
        /// </summary>
        public void End()
        {
            if (mCmdProc == null)
                return;

            // - Kills the process
            try
            {
                mCmdProc.StandardInput.WriteLine("end");
            }
            catch (Exception e)
            {
                Console.WriteLine("!!!ExternalParser captured an exception while closing shell. {0} {1}", e.Message, e.StackTrace);
            }

            if (mCmdProc == null)
                return;

            //Important: otherwise the java will run forever
            mCmdProc.WaitForExit();
            mCmdProc.Close();
            // Clearing the field makes the next SendFileToParse start a fresh process.
            mCmdProc = null;
        }

        /// <summary>
        /// Executable to launch: the VirtualMachine when one is configured, otherwise Command
        /// itself.
        /// </summary>
        protected virtual string GetCmd(ParserRunnerInfo runnerInfo)
        {
            if (runnerInfo == null || string.IsNullOrEmpty(runnerInfo.VirtualMachine))
                return runnerInfo.Command;

            return runnerInfo.VirtualMachine;
        }

        /// <summary>
        /// Command goes into the argument list only when a VirtualMachine runs it; otherwise it is
        /// already the executable and the prefix is empty.
        /// </summary>
        protected virtual string GetParserCmd(ParserRunnerInfo runnerInfo)
        {
            if (runnerInfo == null)
                return string.Empty;
            if (string.IsNullOrEmpty(runnerInfo.VirtualMachine))
                return string.Empty;
            return runnerInfo.Command;
        }
        protected virtual ExecutionResult Initialize(ParserRunnerInfo runnerInfo)
        {
            // A leftover flag from an earlier run is deleted first, so that it is not taken as the
            // new process's ready signal.
            string shellFlagPath = TmpFSHelper.GetTmpFilePathWithExtension(".flag");

            if (File.Exists(shellFlagPath))
                File.Delete(shellFlagPath);

            try
            {
                lock (mLock)
                {
                    Process process = ProcessBuilder.Build(
                        GetCmd(runnerInfo), ".", GetArguments(runnerInfo, shellFlagPath));

                    process.Start();

                    if (CheckShellFlag(shellFlagPath, process))
                    {
                        mRunnerInfo = runnerInfo;
                        mCmdProc = process;
                        return GetSuccessResult();
                    }

                    // Read before the kill below, because the message depends on whether the
                    // process exited on its own and with which exit code.
                    string parserError = GetParserErrorMessage(process);
                    try
                    {
                        if (!process.HasExited)
                            process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // the process exited meanwhile
                    }
                    process.Close();
                    return GetParserErrorResult(parserError);
                }
            }
            catch (Exception e)
            {
                // Catches failures from building or starting the process and turns them into a
                // result instead of letting them propagate.
                mLog.ErrorFormat(
                    "Unable to run external parser '{0}': {1}",
                    GetParserCmd(runnerInfo), e.Message);

                if (IsMissingExecutableException(e))
                    return GetProcessErrorResult();

                return GetParserErrorResult(e.Message);
            }
        }

        void EnsureProcessIsRunning(Process process, ParserRunnerInfo runnerInfo)
        {
            if (process == null)
            {
                Init(runnerInfo);
                return;
            }

            if (!process.HasExited)
                return;

            End();

            Init(runnerInfo);
        }

        /// <summary>
        /// Example: with no VirtualMachine and flag path p, the result is " shell \"p\"" with a
        /// leading space, because the parser command part is empty.
        /// </summary>
        string GetArguments(ParserRunnerInfo runnerInfo, string shellFlagPath)
        {
            string textCommand = GetParserCmd(runnerInfo);

            return string.Format("{0} shell \"{1}\"",
                textCommand, shellFlagPath);
        }

        /// <summary>
        /// Polls every SLEEP_INTERVAL ms for up to MAX_WAIT_TIME ms; the result is true only if the
        /// flag appears and the process is still running at that point, so an exit before or after
        /// the flag gives false.
        /// </summary>
        static bool CheckShellFlag(string shellFlagPath, Process parserProcess)
        {
            long ticksAtStart = Environment.TickCount;

            while (!File.Exists(shellFlagPath))
            {
                if (parserProcess.HasExited || Environment.TickCount - ticksAtStart > MAX_WAIT_TIME)
                    return false;

                Thread.Sleep(SLEEP_INTERVAL);
            }

            return !parserProcess.HasExited;
        }

        static ExecutionResult GetSuccessResult()
        {
            return new ExecutionResult
            {
                Result = ExecutionResult.ResultType.Ok
            };
        }

        static bool IsMissingExecutableException(Exception exception)
        {
            if (!(exception is Win32Exception))
                return false;

            Win32Exception win32Exception = (Win32Exception)exception;
            return win32Exception.NativeErrorCode == MISSING_FILE_CODE;
        }

        /// <summary>
        /// A process that is still running (timed out) or that exited with code 0 yields
        /// FLAG_ERROR; otherwise everything it wrote to standard error becomes the message.
        /// </summary>
        static string GetParserErrorMessage(Process process)
        {
            if (!process.HasExited || process.ExitCode == 0)
                return FLAG_ERROR;

            return process.StandardError.ReadToEnd();
        }

        static ExecutionResult GetParserErrorResult(string parserError)
        {
            return new ExecutionResult
            {
                Result = ExecutionResult.ResultType.ExecutionError,
                ErrorMessage = string.Format(DETAILED_EXECUTION_ERROR, parserError)
            };
        }

        static ExecutionResult GetProcessErrorResult()
        {
            return new ExecutionResult
            {
                Result = ExecutionResult.ResultType.ProcessError,
                ErrorMessage = EXTERNAL_PARSER_MISSING_ERROR
            };
        }

        /// <summary>
        /// Both values are in milliseconds: a 100 ms poll for a 30 s limit, which is about 300
        /// checks.
        /// </summary>
        const int SLEEP_INTERVAL = 100;
        const int MAX_WAIT_TIME = 30000;

        /// <summary>
        /// Compared against Win32Exception.NativeErrorCode to tell a missing executable apart from
        /// other start failures.
        /// </summary>
        const int MISSING_FILE_CODE = 2;
    }
}
