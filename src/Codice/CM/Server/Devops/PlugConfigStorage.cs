/*
 * Reads, writes and deletes plug start configurations, one JSON file per plug. Loading puts the
 * file's properties into a case-insensitive map and requires all six properties. When any is
 * missing or the file cannot be parsed, it logs and returns null, so LoadAllPlugs simply drops
 * that file. Saving writes the same six properties with start as yes or no, which LoadPlug reads
 * back through ReadBooleanConfigFieldFromJson. Errors while loading, saving and deleting are
 * logged rather than thrown.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.LogWrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.Devops
{
    public static class PlugConfigStorage
    {
        /// <summary>
        /// A missing folder gives an empty list, not an error.
        /// </summary>
        public static List<PlugConfig> LoadAllPlugs(string devopsStoragePath)
        {
            string plugsDir = Path.Combine(
                devopsStoragePath, "config", "plugs", "start");

            if (!Directory.Exists(plugsDir))
                return new List<PlugConfig>(0);

            string[] plugFiles = Directory.GetFiles(plugsDir);
            List<PlugConfig> result = new List<PlugConfig>();
            foreach (string plugFile in plugFiles)
            {
                PlugConfig config = LoadPlug(plugFile);

                if (config != null)
                    result.Add(config);
            }

            return result;
        }

        public static PlugConfig LoadPlug(string configFile)
        {
            try
            {
                JObject config = JObject.Parse(File.ReadAllText(configFile));
                if (config == null)
                    return null;

                // Because the map ignores case, "Name" and "NAME" both satisfy the "name" lookup.
                // If a file has both, the later one wins.
                Dictionary<string, JToken> dict =
                    new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);

                foreach (KeyValuePair<string, JToken> kpItem in config)
                {
                    dict[kpItem.Key] = kpItem.Value;
                }

                PlugConfig plugConfig = new PlugConfig();

                if (!TryReadPlugConfigToken(
                        "name", dict, configFile, out JToken token))
                    return null;
                plugConfig.Name = token.Value<string>();

                if (!TryReadPlugConfigToken(
                        "plug", dict, configFile, out token))
                    return null;
                plugConfig.Plug = token.Value<string>();

                if (!TryReadPlugConfigToken(
                        "apikey", dict, configFile, out token))
                    return null;
                plugConfig.ApiKey = token.Value<string>();

                if (!TryReadPlugConfigToken(
                        "start", dict, configFile, out token))
                    return null;
                plugConfig.Start = ReadBooleanConfigFieldFromJson.Read(token);

                if (!TryReadPlugConfigToken(
                        "type", dict, configFile, out token))
                    return null;
                // ReadPlugType throws for a non-string or Mergebot value, and the catch below
                // turns that into a logged null.
                plugConfig.Type = ReadPlugType(token);

                if (!TryReadPlugConfigToken(
                        "configuration", dict, configFile, out token))
                    return null;
                // Any token is kept as its text. SavePlug parses this text with JObject.Parse, so
                // only object text survives a save.
                plugConfig.Configuration = token.ToString();

                return plugConfig;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Plug configuration {0} cannot be read. Error:{1}",
                    configFile,
                    ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Overwrites any existing file for the same name. If Configuration is not JSON object
        /// text, JObject.Parse throws before anything is written, and the failure is only logged.
        /// </summary>
        public static void SavePlug(string devopsStoragePath, PlugConfig config)
        {
            string configDir = DevopsStoragePath.GetConfigPlugsStartFolder(devopsStoragePath);
            try
            {
                EnsureDirectoryExists(configDir);

                JObject jsonObject = new JObject();

                jsonObject.Add(new JProperty("name", config.Name));
                jsonObject.Add(new JProperty("plug", config.Plug));
                jsonObject.Add(new JProperty("apikey", config.ApiKey));
                jsonObject.Add(new JProperty("start", config.Start ? "yes" : "no"));
                jsonObject.Add(new JProperty("type", config.Type.ToString()));
                jsonObject.Add(new JProperty(
                    "configuration", JObject.Parse(config.Configuration)));

                string configPath = Path.Combine(
                    configDir, DevopsStoragePath.GetPlugConfigFileNameFromName(config.Name));

                File.WriteAllText(configPath, jsonObject.ToString());
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Plug configuration '{0}' cannot be written. Error {1}", 
                    config.Name,
                    ex.Message);
            }
        }

        /// <summary>
        /// Matches by the Name stored in each file, compared exactly and case-sensitively, and
        /// deletes only the first match. Unreadable files are skipped. A missing folder makes
        /// GetFiles throw, which is logged.
        /// </summary>
        public static void DeletePlug(string devopsStoragePath, string plugName)
        {
            string plugsConfigDir = DevopsStoragePath.GetConfigPlugsStartFolder(devopsStoragePath);

            try
            {
                string[] configFiles = Directory.GetFiles(plugsConfigDir);

                foreach (string configPath in configFiles)
                {
                    PlugConfig config = LoadPlug(configPath);
                    if (config == null)
                        continue;

                    if (config.Name != plugName)
                        continue;

                    File.Delete(configPath);
                    return;
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Plug configuration '{0}' cannot be deleted. Error: {1}",
                    plugName,
                    ex.Message);
            }
        }

        /// <summary>
        /// Accepts only string values that ClientTypeParser can parse, and rejects Mergebot just as
        /// PlugDefinitionStorage does.
        /// </summary>
        static PlugType ReadPlugType(JToken token)
        {
            if (token.Type != JTokenType.String)
                throw new NotSupportedException(
                    string.Format("Value {0} is not supported as plug type",
                        token.ToString()));

            string typeValue = token.Value<string>();
            if (ClientTypeParser.TryParse(typeValue, out PlugType result) &&
                result != PlugType.Mergebot)
                return result;

            throw new NotSupportedException(
                string.Format("Value {0} is not supported as plug type", typeValue));
        }

        /// <summary>
        /// On a miss it logs at debug level and sets token to null, so the caller can return null
        /// without reading the token.
        /// </summary>
        static bool TryReadPlugConfigToken(
            string property,
            Dictionary<string, JToken> dictionary,
            string configFile,
            out JToken token)
        {
            bool isFound = dictionary.TryGetValue(property, out token);
            if (isFound)
                return true;

            mLog.DebugFormat("Plug configuration {0} must have a '{1}' property",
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

        private static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
