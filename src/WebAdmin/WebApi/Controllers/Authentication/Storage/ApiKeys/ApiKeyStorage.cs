/*
 * Stores API keys on disk as one JSON file per key, named after the key with a .key extension.
 * ApiKeyStorage pairs two stores under one base path. UserApiKeyStorage uses the user subfolder
 * and keeps key, description and seid; ConnApiKeyStorage uses the conn subfolder and keeps only
 * the key. Writes create the folder on demand and overwrite any file for the same key. Reads
 * return null when the file is missing, and GetAll reads every file in a folder, logging and
 * skipping any it cannot parse.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Server.Devops;

using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys
{
    public class ApiKeyStorage
    {
        /// <summary>
        /// Both stores share the same base path but use separate subfolders.
        /// </summary>
        public readonly UserApiKeyStorage User;
        public readonly ConnApiKeyStorage Conn;

        public ApiKeyStorage(string basePath)
        {
            User = new UserApiKeyStorage(basePath);
            Conn = new ConnApiKeyStorage(basePath);
        }
    }

    public class ApiKeyStorageDisk
    {
        public static string GetDefaultStoragePath()
        {
            // Default base path: config/apikeys under the DevOps storage folder.
            return Path.Combine(DevopsStoragePath.Get(), "config", "apikeys");
        }

        /// <summary>
        /// Takes a file path, not a folder, and creates its parent folder along with any missing
        /// ancestors.
        /// </summary>
        public static void EnsureDirectoryExists(string path)
        {
            string folder = Path.GetDirectoryName(path);
            if (Directory.Exists(folder))
                return;

            Directory.CreateDirectory(folder);
        }

        public static void Delete(string path)
        {
            // File.Delete does nothing for a missing file but throws if the folder itself is
            // missing.
            File.Delete(path);
        }

        public static string[] GetDirectoryEntries(string directoryPath)
        {
            // A missing folder yields no entries, so GetAll returns an empty list. Every file is
            // listed, whatever its extension.
            if (!Directory.Exists(directoryPath))
                return new string[] { };

            return Directory.GetFiles(directoryPath);
        }

        public static string GetFileName(string apiKey)
        {
            // Example: the key abc maps to the file name abc.key.
            return string.Format("{0}.key", apiKey);
        }
    }

    public class ConnApiKeyFolder
    {
        public ConnApiKeyFolder(string basePath)
        {
            mFolder = Path.Combine(basePath, "conn");
        }

        public string GetFilePath(string apiKey)
        {
            return Path.Combine(
                mFolder, ApiKeyStorageDisk.GetFileName(apiKey));
        }

        public string GetFolder()
        {
            return mFolder;
        }

        public bool Exists(string apiKey)
        {
            return File.Exists(GetFilePath(apiKey));
        }

        readonly string mFolder;
    }

    public class ConnApiKeyStorage
    {
        internal ConnApiKeyStorage(string basePath)
        {
            mFolder = new ConnApiKeyFolder(basePath);
        }

        internal ConnApiKey Get(string apiKey)
        {
            return Read(mFolder.GetFilePath(apiKey));
        }

        public void Write(string apiKey)
        {
            string path = mFolder.GetFilePath(apiKey);

            ApiKeyStorageDisk.EnsureDirectoryExists(path);

            // Newtonsoft writes the object as indented JSON with a single key property,
            // overwriting any existing file.
            File.WriteAllText(
                path, new JObject(new JProperty("key", apiKey)).ToString());
        }

        public bool Exists(string apiKey)
        {
            return mFolder.Exists(apiKey);
        }

        internal void Delete(string apiKey)
        {
            ApiKeyStorageDisk.Delete(mFolder.GetFilePath(apiKey));
        }

        internal List<ConnApiKey> GetAll()
        {
            List<ConnApiKey> apiKeys = new List<ConnApiKey>();

            foreach (string filePath in
                     ApiKeyStorageDisk.GetDirectoryEntries(mFolder.GetFolder()))
            {
                // A file that fails to read or parse is logged at error level, with its stack
                // trace at debug level, and the loop goes on to the next file.
                try
                {
                    apiKeys.Add(Read(filePath));
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "The conn api key file '{0}' cannot " +
                        "be read: {1}",
                        filePath, ex.Message);
                    mLog.DebugFormat(
                        "StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                }
            }

            return apiKeys;
        }

        static ConnApiKey Read(string path)
        {
            if (!File.Exists(path))
                return null;

            // JObject.Parse throws on malformed JSON. Get passes that exception to its caller,
            // while GetAll catches it.
            JObject json = JObject.Parse(File.ReadAllText(path));

            // Value returns null when the key property is absent.
            return new ConnApiKey
            {
                Key = json.Value<string>("key")
            };
        }

        readonly ConnApiKeyFolder mFolder;

        static readonly ILog mLog = LogManager.GetLogger("apikeystorage");
    }

    public class UserApiKeyStorage
    {
        internal UserApiKeyStorage(string basePath)
        {
            // User keys sit in the user subfolder, beside the conn one.
            mBasePath = Path.Combine(basePath, "user");
        }

        public UserApiKey Get(string apiKey)
        {
            return Read(GetUserApiKeyFilePath(apiKey));
        }

        internal void Write(string apikey, string description, string seid)
        {
            string path = GetUserApiKeyFilePath(apikey);

            ApiKeyStorageDisk.EnsureDirectoryExists(path);

            // The seid is stored under the seid property, and Read maps it back to the User field.
            File.WriteAllText(
                path,
                new JObject(
                    new JProperty("key", apikey),
                    new JProperty("description", description),
                    new JProperty("seid", seid)).ToString());
        }

        internal List<UserApiKey> GetAll()
        {
            List<UserApiKey> apiKeys = new List<UserApiKey>();

            foreach (string filePath in
                     ApiKeyStorageDisk.GetDirectoryEntries(mBasePath))
            {
                try
                {
                    apiKeys.Add(Read(filePath));
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "The conn api key file '{0}' cannot " +
                        "be read: {1}",
                        filePath, ex.Message);
                    mLog.DebugFormat(
                        "StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                }
            }

            return apiKeys;
        }

        internal void Delete(string apiKey)
        {
            ApiKeyStorageDisk.Delete(GetUserApiKeyFilePath(apiKey));
        }

        public bool Exists(string apiKey)
        {
            return File.Exists(GetUserApiKeyFilePath(apiKey));
        }

        static UserApiKey Read(string path)
        {
            if (!File.Exists(path))
                return null;

            JObject json = JObject.Parse(File.ReadAllText(path));

            return new UserApiKey
            {
                Key = json.Value<string>("key"),
                Description = json.Value<string>("description"),
                User = json.Value<string>("seid")
            };
        }

        /// <summary>
        /// Example: for the key abc this gives base/user/abc.key, where base is the path given to
        /// ApiKeyStorage.
        /// </summary>
        string GetUserApiKeyFilePath(string apiKey)
        {
            return Path.Combine(
                    mBasePath, ApiKeyStorageDisk.GetFileName(apiKey));
        }

        readonly string mBasePath;

        static readonly ILog mLog = LogManager.GetLogger("apikeystorage");
    }
}
