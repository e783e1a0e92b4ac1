/*
 * Defines an exception that pairs a Conflict with the error raised while resolving it. It also
 * defines a Config helper that finds a config file next to the executing assembly, or otherwise
 * gets its path from UserConfigFolder.
 */
using System;
using System.IO;
using System.Reflection;

using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    [Serializable]
    public class SmConflictCannotBeResolvedException : Exception
    {
        /// <summary>
        /// The base Exception is built without a message or inner exception; the cause is kept only
        /// in Error.
        /// </summary>
        public SmConflictCannotBeResolvedException(Exception innerException, Conflict conflict)
        {
            Conflict = conflict;
            Error = innerException;
        }

        public Conflict Conflict { get; private set; }
        public Exception Error {get; private set; }
    }

    public static class Config
    {
        public static string GetAppPath()
        {
            return Codice.Utils.AssemblyLocation.GetAssemblyDirectory(
                Assembly.GetExecutingAssembly());
        }

        public static string GetConfigFileName(string configfile)
        {
            string strFullFileName = Path.Combine(GetAppPath(), configfile);

            // A file next to the assembly takes precedence over the user configuration folder.
            if (File.Exists(strFullFileName))
                return strFullFileName;

            // Used when no file exists next to the assembly; this returns whatever path
            // UserConfigFolder gives, without checking that it exists.
            return UserConfigFolder.GetConfigFile(configfile);
        }
    }
}
