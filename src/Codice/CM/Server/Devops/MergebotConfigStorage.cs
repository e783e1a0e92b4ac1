/*
 * Reads, writes and deletes mergebot start configurations stored as JSON files in the start folder
 * of a devops storage path. LoadMergebot is the single parser: LoadAllMergebots and DeleteMergebot
 * both run every file through it and skip the files it rejects. Failures inside each operation are
 * logged and turn into a null result or a no-op.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    public static class MergebotConfigStorage
    {
        public static List<MergebotConfig> LoadAllMergebots(string devopsStoragePath)
        {
            string configFolder = DevopsStoragePath.GetConfigMergebotsStartFolder(
                devopsStoragePath);

            // A missing folder means there are no mergebots, not an error.
            if (!Directory.Exists(configFolder))
                return new List<MergebotConfig>(0);

            // Every file in the folder is tried, whatever its extension.
            string[] configFilePaths = Directory.GetFiles(configFolder);
            List<MergebotConfig> mergebots = new List<MergebotConfig>();

            foreach (string configFilePath in configFilePaths)
            {
                var mergebot = LoadMergebot(configFilePath);
                if (mergebot != null)
                    mergebots.Add(mergebot);
            }

            return mergebots;
        }

        public static MergebotConfig LoadMergebot(string configFile)
        {
            try
            {
                var json = JObject.Parse(File.ReadAllText(configFile));
                if (json == null)
                    return null;

                // Copying into a case-insensitive dictionary lets keys such as "Name" or "APIKEY"
                // match the lowercase names looked up below.
                var dictionary = new Dictionary<string, JToken>(
                    StringComparer.OrdinalIgnoreCase);
                foreach (var keyValuePair in json)
                {
                    dictionary[keyValuePair.Key] = keyValuePair.Value;
                }

                var mergebot = new MergebotConfig();

                JToken token;

                // All six properties are required. The first missing one is logged and the whole
                // file is rejected, so a half-filled MergebotConfig is never returned.
                if (!TryReadMergeBotConfigToken("name", dictionary, configFile, out token))
                    return null;
                mergebot.Name = token.Value<string>();

                if (!TryReadMergeBotConfigToken("description", dictionary, configFile, out token))
                    return null;
                mergebot.Description = token.Value<string>();

                if (!TryReadMergeBotConfigToken("type", dictionary, configFile, out token))
                    return null;
                mergebot.Type = token.Value<string>();

                if (!TryReadMergeBotConfigToken("apikey", dictionary, configFile, out token))
                    return null;
                mergebot.ApiKey = token.Value<string>();

                if (!TryReadMergeBotConfigToken("start", dictionary, configFile, out token))
                    return null;
                mergebot.Start = ReadBooleanConfigFieldFromJson.Read(token);

                if (!TryReadMergeBotConfigToken("configuration", dictionary, configFile, out token))
                    return null;
                // The configuration token is kept as JSON text, and SaveMergebot parses it back
                // into an object when writing.
                mergebot.Configuration = token.ToString();

                return mergebot;
            }
            catch (Exception ex)
            {
                // Unreadable files and malformed JSON end here, including a top-level value that
                // is not an object.
                LogException(ex, "Mergebot configuration '{0}' cannot be read", configFile);
                return null;
            }
        }

        public static void SaveMergebot(
            string devopsStoragePath, MergebotConfig config)
        {
            string configFolder = DevopsStoragePath.GetConfigMergebotsStartFolder(
                devopsStoragePath);

            try
            {
                EnsureDirectoryExists(configFolder);

                // Keys are written in the lowercase form that LoadMergebot looks up, so a saved
                // file loads back.
                JObject json = new JObject();
                json.Add(new JProperty("name", config.Name));
                json.Add(new JProperty("description", config.Description));
                json.Add(new JProperty("type", config.Type));
                json.Add(new JProperty("apikey", config.ApiKey));
                // Start is stored as the text "yes" or "no", not as a JSON boolean.
                json.Add(new JProperty("start", config.Start ? "yes" : "no"));
                // Configuration must be valid JSON object text. Otherwise parsing throws, the
                // catch logs it, and no file is written.
                json.Add(new JProperty("configuration", JObject.Parse(config.Configuration)));

                // The file name comes from the cleaned name, so "Trunk Bot" is written to
                // "trunk-bot.conf", replacing any existing file of that name.
                string configFilePath = Path.Combine(
                    configFolder,
                    DevopsStoragePath.GetMergebotConfigFileNameFromName(config.Name));

                File.WriteAllText(configFilePath, json.ToString());
            }
            catch (Exception ex)
            {
                LogException(ex, "Mergebot configuration '{0}' cannot be written", config.Name);
            }
        }

        public static void DeleteMergebot(
            string devopsStoragePath, string mergebotName)
        {
            string configFolder = DevopsStoragePath.
                GetConfigMergebotsStartFolder(devopsStoragePath);

            try
            {
                // A missing folder makes GetFiles throw, and the catch below logs it.
                string[] configFilePaths = Directory.GetFiles(configFolder);

                foreach (string configFilePath in configFilePaths)
                {
                    MergebotConfig config = LoadMergebot(configFilePath);

                    if (config == null)
                        continue;

                    // Unlike FindMergebotConfig, this comparison is ordinal and case-sensitive,
                    // and only the first matching file is deleted.
                    if (config.Name != mergebotName)
                        continue;

                    File.Delete(configFilePath);
                    break;
                }
            }
            catch (Exception ex)
            {
                LogException(ex, "Mergebot configuration '{0}' cannot be deleted", mergebotName);
            }
        }

        static bool TryReadMergeBotConfigToken(
            string property,
            Dictionary<string, JToken> dict,
            string configFile,
            out JToken token)
        {
            // This succeeds when the key is present, and the dictionary's comparer makes the match
            // case-insensitive.
            if (dict.TryGetValue(property, out token))
                return true;

            mLog.DebugFormat("Mergebot configuration {0} must have a '{1}' property",
                configFile, property);

            token = null;

            return false;
        }

        static void EnsureDirectoryExists(string directoryPath)
        {
            if (Directory.Exists(directoryPath))
                return;

            Directory.CreateDirectory(directoryPath);
        }

        static void LogException(Exception ex, string message, params object[] formatArgs)
        {
            mLog.ErrorFormat("{0}: {1}", string.Format(message, formatArgs), ex.Message);
            // The short message goes to the error log, and the stack trace goes only to the debug
            // log.
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
        }

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
