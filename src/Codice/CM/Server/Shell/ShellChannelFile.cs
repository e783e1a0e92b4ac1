/*
 * Maps a channel identifier to its pair of files, "<id>.in.txt" and "<id>.out.txt", in a
 * plasticdshell folder under the temp path, and checks, lists and deletes them. Identifiers are
 * recovered from the names of the .in.txt files alone.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Server.Shell
{
    public class ShellChannelFile
    {
        public static string In(string channelIdentifier)
        {
            string tmpWorkPath = Path.Combine(
                Path.GetTempPath(), COMM_DIR);

            return Path.Combine(
                tmpWorkPath,
                string.Format("{0}.in.txt", channelIdentifier));
        }

        public static string Out(string channelIdentifier)
        {
            string tmpWorkPath = Path.Combine(
                Path.GetTempPath(), COMM_DIR);

            return Path.Combine(
                tmpWorkPath,
                string.Format("{0}.out.txt", channelIdentifier));
        }

        public static bool Exists(string channelIdentifier)
        {
            // A channel counts as existing while either of its two files is present.
            return File.Exists(In(channelIdentifier)) ||
                File.Exists(Out(channelIdentifier));
        }

        public static void Delete(string channelIdentifier)
        {
            TryDeleteFile(In(channelIdentifier));
            TryDeleteFile(Out(channelIdentifier));
        }

        public static List<string> GetAllIdentifiers()
        {
            string tmpWorkPath = Path.Combine(
                Path.GetTempPath(), COMM_DIR);

            string[] inFiles = Directory.GetFiles(tmpWorkPath, "*.in.txt");

            List<string> result = new List<string>();

            foreach (string inFile in inFiles)
            {
                string baseName = Path.GetFileName(inFile);
                // Removes the 7 characters of ".in.txt"; for example, "4711.in.txt" yields "4711".
                result.Add(baseName.Substring(0, baseName.Length - 7));
            }

            return result;
        }

        static void TryDeleteFile(string path)
        {
            try
            {
                // File.Delete does nothing for a missing file. Only IOException is caught and
                // logged, so other errors such as access denial reach the caller.
                File.Delete(path);
            }
            catch(IOException ex)
            {
                mLog.InfoFormat("Unable to remove file '{0}': {1}",
                    path, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        const string COMM_DIR = "plasticdshell";

        static readonly ILog mLog = LogManager.GetLogger("Server.Shell");
    }
}
