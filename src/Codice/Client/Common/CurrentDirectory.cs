using System;

using Codice.Utils;

namespace Codice.Client.Common
{
    public class CurrentDirectory
    {
        /// <summary>
        /// The path is captured once on first use and afterwards changes only through Set.
        /// </summary>
        public static string Get()
        {
            return Init().mCurrentPath;
        }

        public static void Set(string path)
        {
            Init().mCurrentPath = path;
            // Keeps the process working directory in step with the cached path.
            Environment.CurrentDirectory = path;
        }

        /// <summary>
        /// Lazy and without locking, so two threads on first use may each build an instance; both
        /// read the same environment.
        /// </summary>
        static CurrentDirectory Init()
        {
            if (mInstance != null)
                return mInstance;

            mInstance = new CurrentDirectory();
            mInstance.mCurrentPath = Environment.CurrentDirectory;

            if (PlatformIdentifier.IsWindows())
                return mInstance;

            // on the mac Bash loves to scramble short paths, e.g:
            // /tmp/cwd.Mh2QUh
            // becomes
            // /private/tmp/cwd.Mh2QUh
            // killing any attempt to match by Paths.
            // So we use the env PWD, which keeps the original path
            string envPWD = Environment.GetEnvironmentVariable("PWD");
            // The PWD value is used only outside Windows and only when present and different from
            // the process directory.
            if (!string.IsNullOrEmpty(envPWD) && envPWD != mInstance.mCurrentPath)
                mInstance.mCurrentPath = envPWD;

            return mInstance;
        }

        static CurrentDirectory mInstance;

        string mCurrentPath;
    }
}
