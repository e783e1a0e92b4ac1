/*
 * Reads, edits and writes the text of a remoting configuration file by plain text search, without
 * parsing it as XML. Content comes in through FromFile or FromContent and is held in one string.
 * Each getter finds a name="value" fragment, and each setter swaps that whole fragment for a
 * rebuilt one. Edits pile up in memory until Save writes the string back. Ports of the secured and
 * UDT channels are found by searching only after the first occurrence of that channel's marker
 * text.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Server
{
    public class RemotingConfigParser
    {
        public static RemotingConfigParser FromFile(string configFile)
        {
            RemotingConfigParser result = new RemotingConfigParser();
            result.mRemotingContent = ReadRemotingFile.Read(configFile);
            return result;
        }

        public static RemotingConfigParser FromContent(string configFileContent)
        {
            RemotingConfigParser result = new RemotingConfigParser();
            result.mRemotingContent = configFileContent;
            return result;
        }

        /// <summary>
        /// Works on the first port="..." in the content. For example, with port="8087" first, the
        /// getter returns 8087. Setting 9095 replaces every occurrence of port="8087" with
        /// port="9095".
        /// </summary>
        public string TcpPort
        {
            get
            {
                return Parse.GetPropertyValue(Parse.GetProperty(
                    mRemotingContent, "port"));
            }
            set
            {
                string mPortSettings = Parse.GetProperty(
                    mRemotingContent, "port");
                mRemotingContent = Parse.SetProperty(
                    mRemotingContent, mPortSettings,
                    string.Format("port=\"{0}\"", value));
            }
        }

        public string SslPort
        {
            get
            {
                // With no secured channel marker, the getter returns an empty string and the
                // setter does nothing. Otherwise the search starts at the marker, so the first
                // port after it is the one used.
                int sslStart = Parse.GetSslStart(mRemotingContent);
                if (sslStart == -1)
                    return "";

                return Parse.GetPropertyValue(Parse.GetProperty(
                    mRemotingContent, "port", sslStart));
            }
            set
            {
                int sslStart = Parse.GetSslStart(mRemotingContent);
                if (sslStart == -1)
                    return;

                string sslPortSettings = Parse.GetProperty(
                    mRemotingContent, "port", sslStart);
                mRemotingContent = Parse.SetProperty(
                    mRemotingContent, sslPortSettings,
                    string.Format("port=\"{0}\"", value));
            }
        }
        public string UdtPort
        {
            get
            {
                // Same scheme as SslPort, but anchored at the first UdtChannel text.
                int udtStart = Parse.GetUdtStart(mRemotingContent);
                if (udtStart == -1)
                    return "";

                return Parse.GetPropertyValue(Parse.GetProperty(
                    mRemotingContent, "port", udtStart));
            }
            set
            {
                int udtStart = Parse.GetUdtStart(mRemotingContent);
                if (udtStart == -1)
                    return;

                string udtPortSettings = Parse.GetProperty(
                    mRemotingContent, "port", udtStart);
                mRemotingContent = Parse.SetProperty(
                    mRemotingContent, udtPortSettings,
                    string.Format("port=\"{0}\"", value));
            }
        }

        public string FrontendPort
        {
            get
            {
                return Parse.GetPropertyValue(Parse.GetProperty(
                    mRemotingContent, "frontendSocketPort"));
            }
            set
            {
                string mPortSettings = Parse.GetProperty(
                    mRemotingContent, "frontendSocketPort");
                mRemotingContent = Parse.SetProperty(
                    mRemotingContent, mPortSettings,
                    string.Format("frontendSocketPort=\"{0}\"", value));
            }
        }

        public string CertificateFile
        {
            get
            {
                return Parse.GetPropertyValue(Parse.GetProperty(
                    mRemotingContent, "sslPfxFile"));
            }
            set
            {
                string sslCert = Parse.GetProperty(
                    mRemotingContent, "sslPfxFile");
                mRemotingContent = Parse.SetProperty(
                    mRemotingContent, sslCert,
                    string.Format("sslPfxFile=\"{0}\"", value));
            }
        }

        /// <summary>
        /// The stored value is what CryptoServices.GetEncryptedPassword returns for the given text,
        /// not the text itself. There is no matching getter.
        /// </summary>
        public void SetCertificateFilePassword(string value)
        {
            string password = CryptoServices.GetEncryptedPassword(value);
            string sslCertPwd = Parse.GetProperty(
                mRemotingContent, "sslPfxFilePassword");
            mRemotingContent = Parse.SetProperty(
                mRemotingContent, sslCertPwd,
                string.Format("sslPfxFilePassword=\"{0}\"", password));
        }

        /// <summary>
        /// Writes without keeping a backup. The overload with createBackup set to true moves the
        /// existing file aside first.
        /// </summary>
        public void Save(string remotingFile)
        {
            SaveAs(remotingFile, false);
        }

        public void Save(string remotingFile, bool createBackup)
        {
            SaveAs(remotingFile, createBackup);
        }

        public RemotingConfigParser()
        {
        }

        void SaveAs(string fileName, bool createBackup)
        {
            // Clearing the read-only flag lets File.CreateText overwrite the file. All attributes
            // are reset to Normal, not just read-only.
            if (File.Exists(fileName) && IsReadOnly(fileName))
                SetNonReadOnlyAttributes(fileName);

            StreamWriter writer = null;
            try
            {
                // The backup is made by moving the current file, so the old content survives only
                // in the backup. Any existing backup is deleted first because File.Move fails when
                // the target exists. Any failure here is ignored so the write still happens.
                if (createBackup &&
                    File.Exists(fileName))
                {
                    string backupFile = GetBackupFileName(fileName);

                    try
                    {
                        if (File.Exists(backupFile))
                        {
                            File.Delete(backupFile);
                        }
                        File.Move(fileName, backupFile);
                    }
                    catch
                    {
                        // Don't crash if the backup file can't be created.
                    }
                }
                // CreateText creates or truncates the file. The finally block closes the writer
                // even if Write throws.
                writer = File.CreateText(fileName);
                writer.Write(mRemotingContent);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        /// <summary>
        /// The backup always gets the fixed BackupFileName in the same directory as the saved file,
        /// so each backup replaces the previous one.
        /// </summary>
        static string GetBackupFileName(string remotingFile)
        {
            string remotingFileDirectoryName = Path.GetDirectoryName(remotingFile);
            return Path.Combine(
                remotingFileDirectoryName, BackupFileName);
        }

        static bool IsReadOnly(string path)
        {
            bool readOnly = (File.GetAttributes(path) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            return readOnly;
        }

        static void SetNonReadOnlyAttributes(string path)
        {
            File.SetAttributes(path, FileAttributes.Normal);
        }

        static class ReadRemotingFile
        {
            /// <summary>
            /// A missing file raises ERROR_REMOTING_FILE_NOT_EXIST with the path. Any read error is
            /// rethrown as ERROR_READING_REMOTING_FILE carrying only the original message.
            /// </summary>
            internal static string Read(string remotingFile)
            {
                if (!File.Exists(remotingFile))
                    throw new CmException("ERROR_REMOTING_FILE_NOT_EXIST", remotingFile);

                try
                {
                    StreamReader reader = File.OpenText(remotingFile);
                    string result = reader.ReadToEnd();
                    reader.Close();

                    return result;
                }
                catch (Exception e)
                {
                    throw new CmException("ERROR_READING_REMOTING_FILE", e.Message);
                }
            }
        }

        static class Parse
        {
            internal static int GetSslStart(string remotingContent)
            {
                return remotingContent.IndexOf(
                    "PlasticSecuredTcpChannel");
            }

            internal static int GetUdtStart(string remotingContent)
            {
                return remotingContent.IndexOf(
                    "UdtChannel");
            }

            /// <summary>
            /// string.Replace changes every occurrence of searchPattern, not just the located one.
            /// An empty pattern, which GetProperty returns for a missing property, makes Replace
            /// throw; that is reported here as REMOTING_FILE_CORRUPT.
            /// </summary>
            internal static string SetProperty(string remotingContent,
                string searchPattern, string val)
            {
                try
                {
                    return remotingContent.Replace(searchPattern, val);
                }
                catch (Exception)
                {
                    throw new CmException("REMOTING_FILE_CORRUPT", remotingContent);
                }
            }

            /// <summary>
            /// Returns the full fragment, including the name, the equals sign and both quotes, or
            /// an empty string when the name isn't found. For example, in &lt;channel port="8087"
            /// /&gt; with propertyName port, searchPattern is port=" and the result is port="8087".
            /// </summary>
            internal static string GetProperty(
                string remotingContent, string propertyName, int startingAt = 0)
            {
                string searchPattern = propertyName + "=\"";
                string propertySettings = string.Empty;

                int propertyIndex = remotingContent.IndexOf(
                    searchPattern, startingAt);
                if (propertyIndex > 0)
                {
                    int closingQuoteIndex = remotingContent.IndexOf(
                        '"', propertyIndex + searchPattern.Length);
                    propertySettings = remotingContent.Substring(propertyIndex, closingQuoteIndex - propertyIndex + 1);
                }
                return propertySettings;
            }

            /// <summary>
            /// Takes the text between the first two double quotes, so port="8087" gives 8087. Null
            /// or empty input gives an empty string.
            /// </summary>
            internal static string GetPropertyValue(
                string fullPropertyString)
            {
                if (fullPropertyString == null ||
                    fullPropertyString == string.Empty)
                    return string.Empty;

                int firstQuoteIndex = fullPropertyString.IndexOf('"', 0);
                int secondQuoteIndex = fullPropertyString.IndexOf('"', firstQuoteIndex + 1);

                return fullPropertyString.Substring(
                    firstQuoteIndex + 1,
                    secondQuoteIndex - firstQuoteIndex - 1);
            }
        }

        /// <summary>
        /// The whole configuration text. Every setter replaces it with an edited copy, and SaveAs
        /// writes it out unchanged.
        /// </summary>
        string mRemotingContent;

        const string BackupFileName = "remoting.conf.backup";
    }
}
