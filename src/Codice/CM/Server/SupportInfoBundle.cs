/*
 * Builds a support zip for the server. Create fills a fresh temporary folder with the OS version
 * name, process statistics, the configuration files and the log files written in the last day. It
 * then zips the folder to the given path and deletes the folder in every case. Failures are
 * logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class SupportInfoBundle
    {
        public static void Create(string filePath)
        {
            // A new GUID names the folder, so concurrent bundles do not share one.
            string folderPath = Path.Combine(
                TempPath.GetTempPath(),
                Guid.NewGuid().ToString());
            // The first failing step skips the rest, including zipping, and the finally block
            // still removes the temporary folder.
            try
            {
                Directory.CreateDirectory(folderPath);

                CopyServerInformation(folderPath);
                CopyServerProcessInfo(folderPath);
                CopyConfigFiles(folderPath);
                CopyLogsFromLast24Hours(folderPath);

                ZipUtils.Zip(filePath, folderPath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("The bundle couldn't be created. Error: {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
            }
            finally
            {
                DeleteDirectory(folderPath);
            }
        }

        static void CopyServerInformation(string folderPath)
        {
            string file = Path.Combine(folderPath, SERVER_INFORMATION_FILE_NAME);

            File.WriteAllText(file, OSVersionName.GetOSVersionName());
        }

        static void CopyServerProcessInfo(string folderPath)
        {
            string file = Path.Combine(folderPath, SERVER_PROCESS_INFO_FILE_NAME);
            StringBuilder stringBuilder = new StringBuilder();

            // Each Print call adds one line, so the order of these calls sets the order of
            // sections in the process info file.
            ServerStatsPrinter serverStatsPrinter = new ServerStatsPrinter(new Printer(stringBuilder));
            serverStatsPrinter.PrintProcessInfo();
            serverStatsPrinter.PrintGCUsage();
            serverStatsPrinter.PrintCaches();
            serverStatsPrinter.PrintUserStats();
            serverStatsPrinter.PrintNumClientConnections();

            File.WriteAllText(file, stringBuilder.ToString());
        }

        static void CopyConfigFiles(string folderPath)
        {
            string originalServerConfigFilePath = ServerConf.Get().ServerConfigFile;
            string originalRemotingConfigFilePath = ServerConf.Get().RemotingConfigFile;
            string originalNetworkConfigFilePath = ServerConf.Get().NetworkConfigFile;
            string dbConfigFilePath = ServerConf.Get().GetDbConfFilePath();
            string fsConfFilePath = ServerConf.Get().GetFsConfFilePath();

            // CopyFile logs and skips configuration files that don't exist, so a server without
            // one of them still gets a bundle.
            CopyFile(originalServerConfigFilePath, folderPath);
            CopyFile(originalRemotingConfigFilePath, folderPath);
            CopyFile(originalNetworkConfigFilePath, folderPath);
            CopyFile(dbConfigFilePath, folderPath);
            CopyFile(fsConfFilePath, folderPath);
        }

        static void CopyLogsFromLast24Hours(string folderPath)
        {
            List<string> logFilePaths = GetLogsFromLast24Hours();
            foreach (string logFilePath in logFilePaths)
            {
                CopyFile(logFilePath, folderPath);
            }
        }

        /// <summary>
        /// Collects recent files for every file appender the logging system reports; with no
        /// appenders the list is empty.
        /// </summary>
        static List<string> GetLogsFromLast24Hours()
        {
            List<string> result = new List<string>();

            IList<string> fileAppenders = LogManager.GetLogFileAppenders();
            foreach (string fileAppender in fileAppenders)
            {
                result.AddRange(GetLogsFromLast24Hours(fileAppender));
            }

            return result;
        }
        /// <summary>
        /// Matches files in the appender's folder whose names start with its file name, which
        /// includes rotated copies. For /logs/server.log, the pattern server.log* finds server.log
        /// and server.log.1. Only files last written within the past 24 hours are kept.
        /// </summary>
        public static List<string> GetLogsFromLast24Hours(string fileAppender)
        {
            List<string> result = new List<string>();

            string fileAppenderName = Path.GetFileName(fileAppender);
            string fileAppenderFolder = Path.GetDirectoryName(fileAppender);

            DateTime fromDate = DateTime.Now.AddDays(-1);
            DateTime toDate = DateTime.Now;

            foreach (string logFilePath in Directory.GetFiles(fileAppenderFolder, fileAppenderName + "*"))
            {
                FileInfo fileInfo = new FileInfo(logFilePath);
                if (fileInfo.LastWriteTime >= fromDate && fileInfo.LastWriteTime <= toDate)
                {
                    result.Add(logFilePath);
                }
            }

            return result;
        }

        static void CopyFile(string filePath, string folderPath)
        {
            if (!File.Exists(filePath))
            {
                mLog.InfoFormat("File {0} doesn't exist.", filePath);
                return;
            }

            // Copies keep the source file name and do not overwrite. Two sources with the same
            // name make the second File.Copy throw, which ends Create's remaining steps.
            File.Copy(filePath, Path.Combine(folderPath, Path.GetFileName(filePath)));
        }

        static void DeleteDirectory(string path)
        {
            // The folder may not exist when directory creation failed, and then there is nothing
            // to delete.
            if (!Directory.Exists(path))
                return;

            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                // A folder that can't be deleted only produces a warning, so cleanup does not
                // replace the outcome Create already logged.
                mLog.WarnFormat(
                    "The temporary directory {0} couldn't be deleted. Error: {1}",
                    path, ex.Message);
            }
        }

        private class Printer : IPrinter
        {
            public Printer(StringBuilder stringBuilder)
            {
                mStringBuilder = stringBuilder;
            }

            /// <summary>
            /// output is used as a composite format string with args, and a line break ends each
            /// entry.
            /// </summary>
            public void Print(string output, params object[] args)
            {
                mStringBuilder.AppendFormat(output, args);
                mStringBuilder.AppendLine();
            }

            StringBuilder mStringBuilder;
        }

        const string SERVER_INFORMATION_FILE_NAME = "serverinfo.txt";
        const string SERVER_PROCESS_INFO_FILE_NAME = "processinfo.txt";
        static ILog mLog = LogManager.GetLogger("SupportInfoBundle");
    }
}
