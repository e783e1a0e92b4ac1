/*
 * Decides whether a Java executable meets a required major version. It runs the executable with
 * -version, waits at most five seconds, collects its standard error text and passes that text to
 * JavaVersionParser. Timeouts and launch failures become ProcessError, which is kept apart from a
 * version that is merely too low.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.CM.SemanticMerge
{
    internal static class JavaVersionChecker
    {
        internal enum VersionCheckResult
        {
            Yes,
            No,
            ProcessError
        }

        internal static VersionCheckResult Supports(string javaExe, int requiredVersion)
        {
            // Null means the process timed out or could not be run at all.
            string javaVersionOutput = RunJavaVersion(javaExe);
            if (javaVersionOutput == null)
                return VersionCheckResult.ProcessError;

            mLog.DebugFormat(
                "Got the following output when running 'java -version':{0}{1}",
                Environment.NewLine, javaVersionOutput);

            // Unreadable output parses as -1, so for any non-negative requirement it yields No,
            // not ProcessError.
            if (JavaVersionParser.ParseVersion(javaVersionOutput) >= requiredVersion)
                return VersionCheckResult.Yes;

            return VersionCheckResult.No;
        }

        static string RunJavaVersion(string javaExe)
        {
            Process process = ProcessBuilder.Build(javaExe, ".", "-version");

            try
            {
                process.Start();

                // A process still running after the wait is killed so it does not linger.
                if (!WaitUntilProcessExit(process))
                {
                    process.Kill();

                    mLog.WarnFormat(
                        "Unable to retrieve the JVM version: java -version didn't exit after {0} seconds.",
                        WAIT_TIME_SECONDS);

                    return null;
                }

                // The output is read only after the process has exited, so all of it is available
                // at once.
                return GetJavaVersionString(process.StandardError);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to run java -version: {0}",
                    ex.Message);

                return null;
            }
        }

        static bool WaitUntilProcessExit(Process process)
        {
            // Polls every 100 ms and gives up once more than 5000 ms of tick count have passed
            // since the start.
            int waitedMs = Environment.TickCount;
            while (!process.HasExited)
            {
                if (Environment.TickCount - waitedMs > WAIT_TIME_SECONDS * 1000)
                {
                    return false;
                }

                Thread.Sleep(100);
            }

            return true;
        }

        static string GetJavaVersionString(StreamReader outputStream)
        {
            StringBuilder builder = new StringBuilder();
            string line;
            while ((line = outputStream.ReadLine()) != null)
            {
                // AppendLine uses Environment.NewLine, which is the separator JavaVersionParser
                // splits on.
                builder.AppendLine(line);
            }

            return builder.ToString();
        }

        const int WAIT_TIME_SECONDS = 5;

        private static readonly ILog mLog = LogManager.GetLogger("JavaVersionChecker");
    }
}
