/*
 * Splits the command line into an optional subcommand with its own arguments and a table of
 * options, which the properties then query. Words before the first recognized subcommand become
 * options, and every word after it is kept as it is for the subcommand. For example "--console
 * configure --help" gives option "--console", subcommand "configure" and arguments ["--help"], so
 * ShowHelp is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Codice.CM.Daemon
{
    public class ServerArguments
    {
        public ServerArguments(string[] cmdArgs)
        {
            if (cmdArgs == null)
                return;

            foreach (string current in cmdArgs)
            {
                // Only the first word that names a subcommand is taken; a later one, such as
                // "shell" after "configure", falls to the next branch and becomes a subcommand
                // argument.
                if (string.IsNullOrEmpty(mSubcommand) && IsSubcommand(current))
                {
                    mSubcommand = current;
                    continue;
                }

                if (!string.IsNullOrEmpty(mSubcommand))
                {
                    mSubcommandArgs.Add(current);
                    continue;
                }

                if (current.IndexOf("=") != -1)
                {
                    // Split cuts at every '=', but only the first two parts are kept: "--port=80"
                    // stores "--port" -> "80", "a=b=c" stores "a" -> "b", and "a=" stores "a" ->
                    // "".
                    string[] splitted = current.Split('=');
                    // Hashtable.Add throws ArgumentException when the same key appears twice, so a
                    // repeated option makes construction fail.
                    mArguments.Add(splitted[0], splitted[1]);
                }
                else
                {
                    // The placeholder only needs to be non-null, so that Exists reports the flag
                    // as present.
                    mArguments.Add(current, "notused");
                }
            }
        }

        public string Subcommand { get { return mSubcommand; } }
        public string[] SubcommandArguments { get { return mSubcommandArgs.ToArray(); } }
        public bool ShowHelp { get { return Exists("--help") || Exists("-h") || Exists("-?"); } }

        public bool RunAsService
        {
            get
            {
                // With no options at all, which includes the case where only a subcommand was
                // given, the server runs as a service.
                if (mArguments.Keys.Count == 0)
                    return true;

                // If --console or --testmode parameters are used, run as console
                if (Exists("--console") || Exists("--testmode"))
                    return false;

                // Otherwise, run as service
                return true;
            }
        }

        public bool RunAsDaemon
        {
            get
            {
                if (IsWindows())
                    return false;

                return Exists("--daemon");
            }
        }

        public bool RunTrayIcon
        {
            get
            {
                if (!IsWindows())
                    return false;

                return Exists("--tray");
            }
        }

        public bool Exists(string argument)
        {
            // The Hashtable indexer returns null for a missing key, and that is what makes this
            // false.
            return mArguments[argument] != null;
        }

        public string GetArgumentValue(string argumentKey)
        {
            return mArguments[argumentKey] as string;
        }

        public static bool IsWindows()
        {
            PlatformID platformID = Environment.OSVersion.Platform;

            return (platformID == PlatformID.Win32NT) ||
                (platformID == PlatformID.Win32S) ||
                (platformID == PlatformID.Win32Windows) ||
                (platformID == PlatformID.WinCE);
        }

        public static string CONFIGURE_SUBCOMMAND = "configure";
        public static string SHELL_SUBCOMMAND = "shell";
        public static string PROXY_SUBCOMMAND = "proxy";
        public static string UMTOOL_SUBCOMMAND = "umtool";
        public static string LAUNCH_WEBADMIN_SUBCOMMAND = "webadmin";
        public static string JET_CONVERT_BLOB_CLOUD_SUBCOMMAND = "jetconvert";
        public static string ADMIN_PWD_SUBCOMMAND = "adminpwd";

        static bool IsSubcommand(string argument)
        {
            return (argument == CONFIGURE_SUBCOMMAND) ||
                (argument == SHELL_SUBCOMMAND) ||
                (argument == PROXY_SUBCOMMAND) ||
                (argument == LAUNCH_WEBADMIN_SUBCOMMAND) ||
                (argument == UMTOOL_SUBCOMMAND) ||
                (argument == JET_CONVERT_BLOB_CLOUD_SUBCOMMAND) ||
                (argument == ADMIN_PWD_SUBCOMMAND);
        }

        string mSubcommand;
        Hashtable mArguments = new Hashtable();
        List<string> mSubcommandArgs = new List<string>();
    }
}
