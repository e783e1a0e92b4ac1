/*
 * Stores plug definitions as JSON files in the available plugs folder, using PlugDefinitionJson
 * for the format. Mergebot definitions are refused on save and treated as invalid on load, so no
 * definition loaded here is of type Mergebot. Read and serialization failures are logged and give
 * a null result or no write. LoadAllPlugs drops files that fail to load.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    public static class PlugDefinitionStorage
    {
        public static void SavePlug(PlugDefinition plug, string definitionFilePath)
        {
            if (plug.Type == PlugType.Mergebot)
            {
                mLog.DebugFormat("Invalid plug definition for '{0}'. Type '{1}' is not valid.",
                    plug.Name, plug.Type.ToString());
                return;
            }

            // Directory creation sits outside the try, so an error there propagates to the caller
            // instead of being logged.
            if (!Directory.Exists(Path.GetDirectoryName(definitionFilePath)))
                Directory.CreateDirectory(Path.GetDirectoryName(definitionFilePath));

            try
            {
                string json = PlugDefinitionJson.Serialize(plug);
                File.WriteAllText(definitionFilePath, json);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Plug definition [{0}] cannot be serialized to file [{1}]. Error:{2}",
                    plug.Name, definitionFilePath, ex.Message);

                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// A missing file is ignored; a failure to delete propagates.
        /// </summary>
        public static void DeletePlug(string definitionFilePath)
        {
            if (!File.Exists(definitionFilePath))
                return;
            File.Delete(definitionFilePath);
        }

        public static List<PlugDefinition> LoadAllPlugs(string devopsStoragePath)
        {
            string configDir = Path.Combine(
                devopsStoragePath, "config", "plugs", "available");
            if (!Directory.Exists(configDir))
                return new List<PlugDefinition>(0);

            string[] configFiles = Directory.GetFiles(configDir);
            List<PlugDefinition> result = new List<PlugDefinition>();
            foreach (string configFile in configFiles)
            {
                PlugDefinition definition = LoadPlug(configFile);

                if (definition != null)
                    result.Add(definition);
            }

            return result;
        }

        /// <summary>
        /// Returns null for a missing file, a Mergebot definition, or any read or parse error,
        /// logging the last two at debug level.
        /// </summary>
        public static PlugDefinition LoadPlug(string definitionFilePath)
        {
            if (!File.Exists(definitionFilePath))
                return null;

            try
            {
                PlugDefinition plug = PlugDefinitionJson.Deserialize(definitionFilePath);
                if (plug.Type != PlugType.Mergebot)
                    return plug;

                mLog.DebugFormat(
                    "Invalid plug definition '{0}' ('{1}'). " +
                    "Type '{2}' is not a valid plug type.",
                    plug.Name, 
                    definitionFilePath, 
                    plug.Type.ToString());
            }
            catch(Exception ex)
            {
                mLog.DebugFormat("Plug definition {0} cannot be read: {1}",
                    definitionFilePath, ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Finds the file by the Name stored inside it, because file names need not match it.
        /// Matching is exact and case-sensitive. Null if the folder is missing.
        /// </summary>
        public static string FindDefinitionFilePath(string devopsStoragePath, string plugName)
        {
            string definitionsDir = DevopsStoragePath.GetConfigPlugsAvailableFolder(devopsStoragePath);
            if (!Directory.Exists(definitionsDir))
                return null;

            string[] definitionFiles = Directory.GetFiles(definitionsDir);

            foreach (string definitionFile in definitionFiles)
            {
                PlugDefinition definition = LoadPlug(definitionFile);
                if (definition == null)
                    continue;

                if (definition.Name == plugName)
                    return definitionFile;
            }

            return null;
        }

        /// <summary>
        /// Builds the default path: for example mybot gives mybot.definition.conf in the available
        /// folder.
        /// </summary>
        public static string GetDefinitionFilePath(string devopsStoragePath, string plugName)
        {
            return Path.Combine(
                DevopsStoragePath.GetConfigPlugsAvailableFolder(devopsStoragePath),
                plugName + ".definition.conf");
        }

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
