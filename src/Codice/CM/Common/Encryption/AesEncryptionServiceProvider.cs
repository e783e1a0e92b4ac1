/*
 * Keeps a per-server encryption setting in a plain-text configuration file and builds
 * AesEncryptionService instances from it. Each configuration line is a server and a key file name
 * separated by a space. Each key file lives next to the configuration file under a random GUID
 * name and holds one line: the AES type name and the password as returned by
 * CryptoServices.GetEncryptedPassword. GetEncryptionService looks up the server, reads its key
 * file and enforces the FIPS and encryption-required flags. SetServerEncryption and
 * UnsetServerEncryption add or remove entries under one static lock.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;
using Codice.Utils;
using PlasticPipe;

namespace Codice.CM.Common.Encryption
{
    public static class AesEncryptionServiceProvider
    {
        /// <summary>
        /// Returns null when the server has no entry and encryption is not required. Throws when an
        /// entry exists but bIsFIPSCompliant is set, or when there is no entry but
        /// bIsEncrytionNeeded is set. A broken key file throws from BuildCryptoService before
        /// either check.
        /// </summary>
        public static AesEncryptionService GetEncryptionService(
            string server, bool bIsEncrytionNeeded, string configurationFile,
            bool bIsFIPSCompliant, BuildPlasticServer buildPlasticServer)
        {
            AesEncryptionService result = GetServerAesCryptoService(
                server, configurationFile, buildPlasticServer);

            if (result != null)
            {
                if (bIsFIPSCompliant)
                    throw new CmException(
                        "FIPS_COMPLIANT_SERVER_ENCRYPTION_NO_ALLOWED", server);

                return result;
            }

            if (bIsEncrytionNeeded)
                throw new CmException("SERVER_ENCRYPTION_NEEDED", server);

            return result;
        }

        public static void SetServerEncryption(
            string server,
            EnumCompressionType encryptionType,
            string password,
            string configurationFile,
            BuildPlasticServer buildPlasticServer)
        {
            // The arguments are checked and the type name is chosen before taking the lock, so a
            // non-AES type throws NotSupportedException without touching any file.
            if (string.IsNullOrEmpty(server))
                throw new ArgumentException(
                    "The server cannot be emtpy", "server");

            if (string.IsNullOrEmpty(password))
                throw new ArgumentException(
                    "The password cannot be emtpy", "password");
            
            string encryptionKey = GetEncryptionKey(encryptionType);

            lock (mWriteSyncLock)
            {
                // The lookup, the new key file and the appended line all happen under one lock, so
                // two calls in this process cannot both add an entry for the same server.
                string keyFile = FindKeyFile(server, configurationFile, buildPlasticServer);

                if (keyFile != null)
                    throw new CmException(
                        "SERVER_ENCRYPTION_ALREADY_DEFINED", server);
                
                // Only the bare file name is kept in the configuration. It is resolved against the
                // configuration file's directory when read.
                keyFile = SaveServerKeyFile(
                    encryptionKey,
                    password,
                    Path.GetDirectoryName(configurationFile));

                SaveServerEncryption(server, keyFile, configurationFile);
            }
        }

        public static void UnsetServerEncryption(
            string server,
            string configurationFile,
            BuildPlasticServer buildPlasticServer)
        {
            lock (mWriteSyncLock)
            {
                string keyFile;
                bool isKeyInUse;
                // The server's line is removed and the file rewritten before the key file is
                // considered.
                CleanServerEncryption(server, configurationFile, buildPlasticServer, out keyFile, out isKeyInUse);

                // keyFile is null when the server had no entry, and nothing is deleted then.
                if (keyFile == null || isKeyInUse)
                    return;

                //only clean the key file if is not in use by any other server
                CleanServerKeyFile(keyFile, Path.GetDirectoryName(configurationFile));
            }
        }

        /// <summary>
        /// Returns the key file text of the first matching entry. Returns null when the file is
        /// missing, has no entries or has no match.
        /// </summary>
        internal static string FindKeyFile(string server, string configurationFile,
            BuildPlasticServer buildPlasticServer)
        {
            List<ServerConfiguration> serverConfigurations = GetServerConfigurations(configurationFile);

            if (serverConfigurations.Count == 0)
                return null;

            ServerConfiguration configuration = FindServerConfiguration(
                serverConfigurations, server, buildPlasticServer);

            return configuration != null ? configuration.KeyFile : null;
        }

        static List<ServerConfiguration> GetServerConfigurations(string configurationFile)
        {
            List<ServerConfiguration> results = new List<ServerConfiguration>();

            // A missing configuration file counts as having no entries, not as an error.
            if (!File.Exists(configurationFile))
                return results;

            using (StreamReader reader = new StreamReader(GetReaderStream(configurationFile)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();

                    if (line == string.Empty)
                        continue;

                    // The line is split at the first space: "myserver a b.key" gives server
                    // "myserver" and key file "a b.key". A line with no space gives -1 and is
                    // skipped.
                    int separatorPosition = line.IndexOf(CRIPTO_FILE_SEPARATOR);

                    if (separatorPosition <= 0)
                    {
                        continue;
                    }

                    ServerConfiguration serverConfiguration = new ServerConfiguration();
                    serverConfiguration.Server = line.Substring(0, separatorPosition);
                    serverConfiguration.KeyFile = line.Substring(separatorPosition + 1);

                    results.Add(serverConfiguration);
                }
            }

            return results;
        }

        static void SaveServerConfigurations(
            List<ServerConfiguration> serverConfigurations, 
            string configurationFile)
        {
            // GetCreateStream truncates the file, so this replaces the whole file with the given
            // list, in list order.
            using (StreamWriter writer = new StreamWriter(GetCreateStream(configurationFile)))
            {
                foreach (ServerConfiguration serverConfiguration in serverConfigurations)
                {
                    WriteServerEncryption(writer, serverConfiguration.Server, serverConfiguration.KeyFile);
                }
            }
        }
        
        static ServerConfiguration FindServerConfiguration(
            List<ServerConfiguration> serverConfigurations, string serverUrl,
            BuildPlasticServer buildPlasticServer)
        {
            // The input is parsed once. Each entry is tried first by case-insensitive text and
            // then by comparing the parsed servers with EqualsTo, and the first entry that matches
            // either way wins.
            PlasticServer inputServer = buildPlasticServer.FromString(serverUrl);

            foreach (ServerConfiguration serverConfiguration in serverConfigurations)
            {
                if (serverUrl.Equals(serverConfiguration.Server, StringComparison.OrdinalIgnoreCase))
                    return serverConfiguration;

                PlasticServer resultServer = buildPlasticServer.FromString(serverConfiguration.Server);
                if (inputServer.EqualsTo(resultServer))
                    return serverConfiguration;
            }

            return null;
        }

        static bool ContainsKeyFile(
            List<ServerConfiguration> serverConfigurations, string keyFile)
        {
            foreach (ServerConfiguration serverConfiguration in serverConfigurations)
            {
                // Plain case-sensitive comparison of the stored file names.
                if (keyFile == serverConfiguration.KeyFile)
                    return true;
            }

            return false;
        }
        
        static string SaveServerKeyFile(
            string encryptionKey, string password, string basePath)
        {
            string keyFile = GenerateKeyFilePath(basePath);

            // New GUID names are drawn until one does not exist on disk, so an existing key file
            // is never overwritten.
            while (File.Exists(keyFile))
            {
                keyFile = GenerateKeyFilePath(basePath);
            }

            using (StreamWriter writer = new StreamWriter(keyFile))
            {
                // The key file holds one line, "type encryptedpassword", with the same space
                // separator that the reader splits on.
                writer.WriteLine(encryptionKey + CRIPTO_FILE_SEPARATOR +
                    CryptoServices.GetEncryptedPassword(password));
            }

            // Returns the name without its directory, which is what goes into the configuration
            // line.
            return Path.GetFileName(keyFile);
        }

        static void CleanServerKeyFile(string keyFile, string basePath)
        {
            string fullPath = Path.Combine(basePath, keyFile);

            // File.Delete does not throw when the file is already absent.
            File.Delete(fullPath);
        }

        static string GenerateKeyFilePath(string basePath)
        {
            return Path.Combine(
                    basePath,
                    string.Format("{0}.key", Guid.NewGuid().ToString()));
        }

        static Stream GetReaderStream(string filePath)
        {
            // FileShare.ReadWrite lets the file be read while another handle has it open for
            // writing.
            return new FileStream(filePath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
        }

        static Stream GetAppendStream(string filePath)
        {
            // FileMode.Append creates the file when it is missing, so the first
            // SetServerEncryption also creates the configuration file.
            return new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        }

        static Stream GetCreateStream(string filePath)
        {
            return new FileStream(filePath, FileMode.Create,
                FileAccess.Write, FileShare.Read);
        }

        /// <summary>
        /// keyFile is tried first as given, either absolute or relative to the current directory,
        /// and then inside basePath. Any failure other than a CmException is logged and rewrapped
        /// as SERVER_ENCRYPTION_WRONG_KEY, with the original as the inner exception.
        /// </summary>
        static AesEncryptionService BuildCryptoService(
            string server, string keyFile, string basePath)
        {
            try
            {
                string fullPath = keyFile;
                if (!File.Exists(fullPath))
                {
                    fullPath = Path.Combine(basePath, keyFile);
                    if (!File.Exists(fullPath))
                    {
                        mLog.ErrorFormat("The key file {0} has not been found.", keyFile);
                        throw new CmException("SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
                    }
                }
                using (StreamReader reader = new StreamReader(GetReaderStream(fullPath)))
                {
                    // Only the first line is read, and anything after it is ignored.
                    string line = reader.ReadLine();
                    if (line == null)
                    {
                        mLog.ErrorFormat("The key file {0} is empty.", keyFile);
                        throw new CmException("SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
                    }

                    line = line.Trim();
                    if (line == string.Empty)
                    {
                        mLog.ErrorFormat("The key file {0} is empty.", keyFile);
                        throw new CmException("SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
                    }

                    // The format is "AES256 <encrypted password>": the text before the first space
                    // is the type name, and the rest goes to CryptoServices.GetDecryptedPassword.
                    int separatorPosition = line.IndexOf(KEY_FILE_SEPARATOR);
                    if (separatorPosition <= 0)
                    {
                        mLog.ErrorFormat("The key file {0} has a wrong format.", keyFile);
                        throw new CmException("SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
                    }

                    EnumCompressionType encryptionType = GetEncryptionType(line.Substring(0, separatorPosition));

                    // GetEncryptionType returns None for an unrecognised name, and the result is
                    // compared with the zero value here.
                    if (encryptionType == 0)
                    {
                        mLog.ErrorFormat("The key file {0} has a wrong encrytion type {1}.",
                            keyFile, line.Substring(0, separatorPosition));
                        throw new CmException("SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
                    }

                    string password = CryptoServices.GetDecryptedPassword(line.Substring(separatorPosition + 1));

                    // A null or empty decrypted password is rejected, because the service derives
                    // every key from it.
                    if (string.IsNullOrEmpty(password))
                    {
                        mLog.ErrorFormat("The key file {0} has a wrong password format.",
                            keyFile);
                        throw new CmException("SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
                    }

                    return new AesEncryptionService(password, encryptionType);
                }
            }
            catch (CmException)
            {
                throw;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("An error occurred reading the key file {0}. Error:{1}",
                    keyFile, ex.Message);
                throw new CmException(ex, "SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
            }
        }

        static EnumCompressionType GetEncryptionType(string encrytionType)
        {
            // Matching ignores case, so "aes256" and "AES256" give the same type. Any other text
            // gives None.
            if (encrytionType.Equals(AES_128_KEY, StringComparison.OrdinalIgnoreCase))
                return EnumCompressionType.Aes128;

            if (encrytionType.Equals(AES_192_KEY, StringComparison.OrdinalIgnoreCase))
                return EnumCompressionType.Aes192;

            if (encrytionType.Equals(AES_256_KEY, StringComparison.OrdinalIgnoreCase))
                return EnumCompressionType.Aes256;

            return EnumCompressionType.None;
        }

        static AesEncryptionService GetServerAesCryptoService(
            string server, string configurationFile, BuildPlasticServer buildPlasticServer)
        {
            string keyFile = FindKeyFile(
                server, configurationFile, buildPlasticServer);

            if (keyFile == null)
                return null;

            return BuildCryptoService(
                server,
                keyFile,
                Path.GetDirectoryName(configurationFile));
        }

        /// <summary>
        /// Inverse of GetEncryptionType for the three AES types. Other values throw
        /// NotSupportedException.
        /// </summary>
        static string GetEncryptionKey(EnumCompressionType encryption)
        {
            switch (encryption)
            {
                case EnumCompressionType.Aes128:
                    return AES_128_KEY;

                case EnumCompressionType.Aes192:
                    return AES_192_KEY;

                case EnumCompressionType.Aes256:
                    return AES_256_KEY;

                default:
                    throw new NotSupportedException(
                        string.Format("Not supported encription {0}.", encryption));
            }
        }

        static void SaveServerEncryption(string server, string keyFile, string configurationFile)
        {
            using (StreamWriter writer = new StreamWriter(
                GetAppendStream(configurationFile)))
            {
                WriteServerEncryption(writer, server, keyFile);
            }
        }

        static void WriteServerEncryption(StreamWriter writer, string server, string keyFile)
        {
            writer.WriteLine(server + CRIPTO_FILE_SEPARATOR + keyFile);
        }

        /// <summary>
        /// keyFile stays null and isKeyInUse stays false when there is no file, no entry or no
        /// match. Otherwise the matched line is removed and the file rewritten, and isKeyInUse
        /// tells whether a remaining line names the same key file.
        /// </summary>
        static void CleanServerEncryption(
            string server, 
            string configurationFile, 
            BuildPlasticServer buildPlasticServer,
            out string keyFile,
            out bool isKeyInUse)
        {
            keyFile = null;
            isKeyInUse = false;

            List<ServerConfiguration> serverConfigurations = GetServerConfigurations(configurationFile);

            if (serverConfigurations.Count == 0)
                return;

            ServerConfiguration foundConfiguration = FindServerConfiguration(
                serverConfigurations, server, buildPlasticServer);

            if (foundConfiguration == null)
                return;

            serverConfigurations.Remove(foundConfiguration);
            SaveServerConfigurations(serverConfigurations, configurationFile);

            keyFile = foundConfiguration.KeyFile;
            isKeyInUse = ContainsKeyFile(serverConfigurations, keyFile);
        }

        /// <summary>
        /// The lock is static, so it serializes configuration writes across all callers, but only
        /// within this process.
        /// </summary>
        static object mWriteSyncLock = new object();

        /// <summary>
        /// Both files use a single space as separator, so in the configuration file the server part
        /// always ends at the first space.
        /// </summary>
        const char CRIPTO_FILE_SEPARATOR = ' ';

        const char KEY_FILE_SEPARATOR = ' ';

        const string AES_128_KEY = "AES128";
        const string AES_192_KEY = "AES192";
        const string AES_256_KEY = "AES256";

        private class ServerConfiguration
        {
            internal string Server;
            internal string KeyFile;
        }

        static readonly ILog mLog = LogManager.GetLogger("Encryption");
    }
}
