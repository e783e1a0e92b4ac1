/*
 * Stores mergebot definitions as JSON files in the available folder of a devops storage path. All
 * reading goes through LoadMergebot, which accepts only definitions whose type is Mergebot.
 * LoadAllMergebots orders the results as trunk bots, then the others, then the conflicts bot.
 * Saving paths and finding by name use different file-name schemes, which are described at each
 * method.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    public static class MergebotDefinitionStorage
    {
        public static void SaveMergebot(PlugDefinition mergebot, string definitionFilePath)
        {
            // Only Mergebot definitions are written, and other types are logged at debug level and
            // ignored.
            if (mergebot.Type != PlugType.Mergebot)
            {
                mLog.DebugFormat("Not valid mergebot definition '{0}'. The type {1} is not valid.",
                    mergebot.Name, mergebot.Type.ToString());
                return;
            }

            // The folder is created outside the try block, so failures while creating it reach the
            // caller.
            string definitionFileDirectory = Path.GetDirectoryName(definitionFilePath);
            if (!Directory.Exists(definitionFileDirectory))
                Directory.CreateDirectory(definitionFileDirectory);

            try
            {
                // Serialization or write failures are logged, with the stack trace at debug level,
                // and are not rethrown.
                string definitionJson = MergebotDefinitionJson.Serialize(mergebot);
                File.WriteAllText(definitionFilePath, definitionJson);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Mergebot definition [{0}] cannot be serialized to file [{1}]. Error:{2}",
                        mergebot.Name, definitionFilePath, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        public static void DeleteMergebot(string definitionFilePath)
        {
            // Deleting a file that does not exist is a no-op.
            if (!File.Exists(definitionFilePath))
                return;

            File.Delete(definitionFilePath);
        }

        public static List<PlugDefinition> LoadAllMergebots(string devopsStoragePath)
        {
            string availableFolder = DevopsStoragePath.GetConfigMergebotsAvailableFolder(
                devopsStoragePath);

            if (!Directory.Exists(availableFolder))
                return new List<PlugDefinition>(0);

            string[] definitionFiles = Directory.GetFiles(availableFolder);
            List<PlugDefinition> mergebots = new List<PlugDefinition>();
            List<PlugDefinition> conflictsPlugs = new List<PlugDefinition>();
            List<PlugDefinition> trunkPlugs = new List<PlugDefinition>();
            List<PlugDefinition> otherPlugs = new List<PlugDefinition>();

            // Each file is classified by its definition's Name, not by its file name. Unreadable
            // or non-mergebot files are skipped.
            foreach (string definitionFile in definitionFiles)
            {
                PlugDefinition mergebot = LoadMergebot(definitionFile);
                if (mergebot == null)
                    continue;

                if (IsTrunkBot(mergebot.Name))
                {
                    trunkPlugs.Add(mergebot);
                    continue;
                }

                if (IsConflictsBot(mergebot.Name))
                {
                    conflictsPlugs.Add(mergebot);
                    continue;
                }

                otherPlugs.Add(mergebot);
            }

            // Each group keeps the Directory.GetFiles order. Example: definitions named
            // "ConflictsBot", "Other" and "Trunk Bot" come out as Trunk Bot, Other, ConflictsBot.
            mergebots.AddRange(trunkPlugs);
            mergebots.AddRange(otherPlugs);
            mergebots.AddRange(conflictsPlugs);

            return mergebots;
        }

        public static PlugDefinition LoadMergebot(string definitionFilePath)
        {
            if (!File.Exists(definitionFilePath))
                return null;

            try
            {
                // Errors while reading or parsing the file land in the catch and give null.
                PlugDefinition mergebot = MergebotDefinitionJson.Deserialize(definitionFilePath);

                // A definition of another plug type is rejected with a debug message, so callers
                // only ever get mergebots.
                if (mergebot.Type == PlugType.Mergebot)
                    return mergebot;

                mLog.DebugFormat("Not valid mergebot definition '{0}' ('{1}')." +
                    " The type {2} is not valid.",
                    mergebot.Name, definitionFilePath, mergebot.Type.ToString());

                return null;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Mergebot definition file [{0}] cannot be loaded. Error:{1}",
                    definitionFilePath,
                    ex.Message);

                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);

                return null;
            }
        }

        public static string FindDefinitionFilePath(
            string devopsStoragePath,
            string mergebotName)
        {
            // The name is matched ordinally and case-sensitively.
            string availableFolder = DevopsStoragePath.GetConfigMergebotsAvailableFolder(
                devopsStoragePath);

            if (!Directory.Exists(availableFolder))
                return null;

            string[] definitionFiles = Directory.GetFiles(availableFolder);

            // The match uses the definition's content, so a file is found whatever it is named,
            // and the first file with that Name wins.
            foreach (string definitionFile in definitionFiles)
            {
                PlugDefinition mergebot = LoadMergebot(definitionFile);
                if (mergebot == null)
                    continue;

                if (mergebot.Name == mergebotName)
                    return definitionFile;
            }

            return null;
        }

        public static string GetDefinitionFilePath(
            string devopsStoragePath,
            string mergebotName)
        {
            // The name is used as it is, without the cleaning that DevopsStoragePath applies
            // elsewhere, so "My Bot" gives "My Bot.definition.conf".
            return Path.Combine(
                DevopsStoragePath.GetConfigMergebotsAvailableFolder(
                    devopsStoragePath),
                mergebotName + ".definition.conf");
        }

        static bool IsTrunkBot(string name)
        {
            name = name.ToLowerInvariant().Trim();
            // Lowercasing and trimming first makes both "TrunkBot" and " Trunk Bot " match.
            // "trunk" alone does not match, because it lacks "bot".
            return name.StartsWith("trunk") && name.Contains("bot");
        }

        static bool IsConflictsBot(string name)
        {
            // Only the exact name conflictsbot matches, ignoring case and outer spaces, so
            // "conflicts bot" does not.
            return name.ToLowerInvariant().Trim().Equals("conflictsbot");
        }

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
