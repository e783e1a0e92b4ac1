/*
 * Appends timestamped lines to a per-plug log file in the logs folder of a devops path, and reads
 * that file back whole. Both operations go through GetLogFileFullPath, which creates the logs
 * folder as a side effect, even when only reading.
 */
using System;
using System.IO;

namespace Codice.CM.Server.Devops
{
    public static class DevopsLogFile
    {
        public static void LogMessage(string devopsPath, string plugName, string messageFormat, params object[] messageArgs)
        {
            // The writer opens in append mode and is disposed after each message, so every call
            // reopens the file.
            using (StreamWriter writer = BuildLogWriter(devopsPath, plugName))
            {
                writer.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff") + " - ");
                writer.WriteLine(messageFormat, messageArgs);
            }
        }

        public static string ReadLogFile(string devopsPath, string plugName)
        {
            string logFilePath = GetLogFileFullPath(devopsPath, plugName);
            if (!File.Exists(logFilePath))
                return string.Empty;

            return File.ReadAllText(logFilePath);
        }

        static StreamWriter BuildLogWriter(string devopsPath, string plugName)
        {
            return new StreamWriter(GetLogFileFullPath(
                devopsPath, plugName), true);
        }

        static string GetLogFileFullPath(string devopsPath, string plugName)
        {
            string logsDirectoryPath = Path.Combine(devopsPath, "logs");
            if (!Directory.Exists(logsDirectoryPath))
                Directory.CreateDirectory(logsDirectoryPath);

            // A plug named " My Plug " maps to "my-plug.control.log".
            string logFileName = DevopsStoragePath.
                GetLogFileNameFromName(plugName);

            return Path.Combine(logsDirectoryPath, logFileName);
        }
    }
}
