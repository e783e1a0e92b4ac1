/*
 * Launches the Java parser archive as an external process through the ExternalParserRunner base.
 * The command is a JVM: either the one named in the runner info or java found on the path. Its
 * arguments run the jar from the application directory. Initialize first checks that the jar
 * exists, then that the JVM reports version 8 or newer, and only then starts the base runner,
 * replacing a process error from it with a JVM-not-found message.
 */
using System;
using System.IO;
using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    public class JParserRunner : ExternalParserRunner
    {
        string mJavaArchiveName;

        const int MINIMUM_JVM_VERSION = 8;
        const string PARSER_NOT_FOUND_ERROR = "{0} couldn't be found in '{1}'.";
        public const string JVM_NOT_FOUND_ERROR =
            "The Java virtual machine couldn't be found." +
            " \nPlease check that a JVM version 8 or higher is installed and the location exists in the system path environment variable." +
            " You can use the -vm command line argument in the semanticmergetool.conf file if you prefer to specify a JVM of your choice explicitly.";
        const string INCORRECT_JAVA_VERSION_ERROR = "A higher JVM version is required. Please install JVM version 8 or higher and add it to the path environment variable: https://www.java.com/es/download/";

        public JParserRunner(string jar)
        {
            mJavaArchiveName = jar;
        }

        protected override string GetCmd(
            ParserRunnerInfo runnerInfo)
        {
            // Without a configured virtual machine, the bare executable name is used so the JVM is
            // looked up on the path. The name depends on the platform.
            if (runnerInfo == null || String.IsNullOrEmpty(runnerInfo.VirtualMachine))
                return PlatformIdentifier.IsWindows() ? "java.exe" : "java";

            return runnerInfo.VirtualMachine;
        }

        protected override string GetParserCmd(
            ParserRunnerInfo runnerInfo)
        {
            string jarPath = GetJavaParserJarPath();
            // The path is quoted so that an application directory containing spaces stays a single
            // argument.
            return string.Format("-jar \"{0}\"", jarPath);
        }

        protected override ExecutionResult Initialize(ParserRunnerInfo runnerInfo)
        {
            string jarPath = GetJavaParserJarPath();
            // The cheap checks come first, so a missing jar or an old JVM is reported before the
            // base runner is started.
            if (!File.Exists(jarPath))
                return GetParserNotFoundResult(mJavaArchiveName);

            if (!IsSupportedVersion(GetCmd(runnerInfo)))
                return GetIncorrectJavaVersionResult();

            ExecutionResult result = base.Initialize(runnerInfo);

            // The jar is known to exist at this point, so a process error from the base is
            // reported as a missing JVM.
            if (result.Result == ExecutionResult.ResultType.ProcessError)
                return GetJvmNotFoundErrorResult();

            return result;
        }

        string GetJavaParserJarPath()
        {
            return Path.Combine(GetJavaParserDirectoryPath(), mJavaArchiveName);
        }

        static string GetJavaParserDirectoryPath()
        {
            return Config.GetAppPath();
        }

        static bool IsSupportedVersion(
            string jvmPath)
        {
            JavaVersionChecker.VersionCheckResult result = JavaVersionChecker.Supports(
                jvmPath,
                MINIMUM_JVM_VERSION);

            // Only an explicit No fails; any other result from the checker lets initialization go
            // on.
            return result != JavaVersionChecker.VersionCheckResult.No;
        }

        static ExecutionResult GetParserNotFoundResult(string javaArchiveName)
        {
            return new ExecutionResult()
            {
                Result = ExecutionResult.ResultType.ProcessError,
                ErrorMessage = GetParserNotFoundError(javaArchiveName)
            };
        }

        static string GetParserNotFoundError(string javaArchiveName)
        {
            return string.Format(PARSER_NOT_FOUND_ERROR, javaArchiveName, GetJavaParserDirectoryPath());
        }

        static ExecutionResult GetIncorrectJavaVersionResult()
        {
            return new ExecutionResult() { Result = ExecutionResult.ResultType.ExecutionError, ErrorMessage = INCORRECT_JAVA_VERSION_ERROR };
        }

        static ExecutionResult GetJvmNotFoundErrorResult()
        {
            return new ExecutionResult { Result = ExecutionResult.ResultType.ProcessError, ErrorMessage = JVM_NOT_FOUND_ERROR };
        }
    }
}
