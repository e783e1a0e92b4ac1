/*
 * Reads and writes mergebot type definitions and lists the configurations that use a type.
 * Definitions come from MergebotDefinitionStorage as PlugDefinition records. Built-in types map to
 * a read-only model, and custom types map to an editable model that also carries the command line
 * and template file. Only custom types can be found, created or edited here. Per-bot status and
 * report counts are built the same way as on the dashboard, using DashboardModelBuilder for the
 * count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Codice.CM.Server;
using Codice.CM.Server.Devops;
using WebAdmin.DevOps.Controllers.Dashboard;
using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    public static class MergebotTypesModelBuilder
    {
        /// <summary>
        /// Both sequences are lazy LINQ queries: the models are built only when a caller enumerates
        /// them, and built again on each enumeration.
        /// </summary>
        internal static MergebotTypesModel BuildModel()
        {
            List<PlugDefinition> mergeBotDefinitions =
                MergebotDefinitionStorage.LoadAllMergebots(DevopsStoragePath.Get());

            IEnumerable<BuiltInMergebotTypeModel> builtInMergebotTypes = mergeBotDefinitions
                .Where(mergebot => mergebot.BuiltIn)
                .Select(mergebot => BuildBuiltInMergebot(mergebot));

            IEnumerable<CustomMergebotTypeModel> customMergebotTypes = mergeBotDefinitions
                .Where(mergebot => !mergebot.BuiltIn)
                .Select(mergebot => BuildCustomMergebot(mergebot));

            return new MergebotTypesModel
            {
                BuiltInMergebotTypes = builtInMergebotTypes,
                CustomMergebotTypes = customMergebotTypes
            };
        }

        /// <summary>
        /// Returns null when the definition does not load or describes a built-in type, so built-in
        /// types never reach the custom-type editor.
        /// </summary>
        internal static CustomMergebotTypeModel Find(
            string mergebotTypeName,
            string devopsStoragePath)
        {
            string mergebotDefinitionPath = MergebotDefinitionStorage.
                FindDefinitionFilePath(devopsStoragePath, mergebotTypeName);

            PlugDefinition mergebotDefinition =
                MergebotDefinitionStorage.LoadMergebot(mergebotDefinitionPath);

            if (mergebotDefinition == null)
                return null;

            if (mergebotDefinition.BuiltIn)
                return null;

            return BuildCustomMergebot(mergebotDefinition);
        }

        /// <summary>
        /// The stored name is derived from the display name, not from model.Name, and it decides
        /// the definition file path.
        /// </summary>
        internal static void Create (
            CustomMergebotTypeModel model,
            string devopsStoragePath)
        {
            PlugDefinition mergebotDefinition = BuildPlugDefinition(model);
            mergebotDefinition.Name = GetNameFromDisplayName(model.DisplayName);

            string mergebotDefinitionPath = MergebotDefinitionStorage.GetDefinitionFilePath(
                devopsStoragePath,
                mergebotDefinition.Name);

            MergebotDefinitionStorage.SaveMergebot(mergebotDefinition, mergebotDefinitionPath);
        }

        /// <summary>
        /// Keeps model.Name and saves to the path FindDefinitionFilePath gives for that name, so a
        /// changed display name leaves the name and the path as they were.
        /// </summary>
        internal static void Edit(CustomMergebotTypeModel model, string devopsStoragePath)
        {
            PlugDefinition mergebotDefinition = BuildPlugDefinition(model);

            string mergebotDefinitionPath = MergebotDefinitionStorage.FindDefinitionFilePath(
                devopsStoragePath,
                mergebotDefinition.Name);

            MergebotDefinitionStorage.SaveMergebot(mergebotDefinition, mergebotDefinitionPath);
        }

        /// <summary>
        /// True only when a definition file exists at the path resolved for this type name.
        /// </summary>
        public static bool Exists(string mergebotTypeName, string devopsStoragePath)
        {
            string mergebotDefinitionPath = MergebotDefinitionStorage.FindDefinitionFilePath(
                devopsStoragePath,
                mergebotTypeName);

            return File.Exists(mergebotDefinitionPath);
        }

        static BuiltInMergebotTypeModel BuildBuiltInMergebot(PlugDefinition mergebot)
        {
            return new BuiltInMergebotTypeModel
            {
                Name = mergebot.Name,
                DisplayName = mergebot.DisplayName,
                Description = mergebot.Description
            };
        }

        static CustomMergebotTypeModel BuildCustomMergebot(PlugDefinition mergebot)
        {
            return new CustomMergebotTypeModel
            {
                Name = mergebot.Name,
                DisplayName = mergebot.DisplayName,
                Description = mergebot.Description,
                CommandLine = mergebot.Command,
                TemplateFile = mergebot.Template
            };
        }

        static PlugDefinition BuildPlugDefinition(CustomMergebotTypeModel model)
        {
            PlugDefinition mergeBotDefinition = new PlugDefinition();
            mergeBotDefinition.Name = model.Name;
            mergeBotDefinition.Type = PlugType.Mergebot;
            mergeBotDefinition.BuiltIn = false;
            mergeBotDefinition.DisplayName = model.DisplayName;
            mergeBotDefinition.Description = model.Description;
            mergeBotDefinition.Command = model.CommandLine;
            mergeBotDefinition.Template = model.TemplateFile;

            return mergeBotDefinition;
        }

        /// <summary>
        /// Replaces each listed character, including the space, with a dash; a name with none of
        /// them is returned unchanged. Example: "My bot: v2" becomes "My-bot--v2", because the
        /// colon and the space after it each give one dash.
        /// </summary>
        static string GetNameFromDisplayName(string displayName)
        {
            char[] invalidNameChars = new char[] { '/', '\\', '<', '>', ':', '"', '|', '?', '*', ' ' };

            string name = displayName;
            if (displayName.IndexOfAny(invalidNameChars) != -1)
            {
                foreach (char invalidChar in invalidNameChars)
                    name = name.Replace(invalidChar, '-');
            }

            return name;
        }

        /// <summary>
        /// Returns null when the type definition does not load. Otherwise it returns every stored
        /// config of this type, running or stopped, with its status; if the mergebot service is
        /// unavailable, all of them are Stopped. ToList builds the list here, so statuses and
        /// report counts are fixed when the method returns.
        /// </summary>
        internal static IEnumerable<MergebotModel> GetRunningConfigurations(
            string mergebotTypeName,
            string devopsStoragePath)
        {
            string mergebotDefinitionPath = MergebotDefinitionStorage.
                FindDefinitionFilePath(devopsStoragePath,mergebotTypeName);

            PlugDefinition mergebotDefinition =
                MergebotDefinitionStorage.LoadMergebot(mergebotDefinitionPath);

            if (mergebotDefinition == null)
                return null;

            List<MergebotConfig> configuredMergebots =
                MergebotConfigStorage.LoadAllMergebots(DevopsStoragePath.Get());

            List<string> runningMergebots = new List<string>();
            if (DevopsMergebotService.Get() != null)
                runningMergebots = DevopsMergebotService.Get().GetRunningMergebots();

            return configuredMergebots
                .Where(mergebot => mergebot.Type == mergebotTypeName)
                .Select(mergebot =>
                    BuildMergebotModel(
                        mergebot, runningMergebots, DateTime.UtcNow))
                .ToList();
        }

        /// <summary>
        /// Mirrors DashboardModelBuilder's mergebot row: an exact name match in the running list
        /// gives Running, anything else gives Stopped. The current UTC time is read separately for
        /// each bot.
        /// </summary>
        static MergebotModel BuildMergebotModel(
            MergebotConfig mergebot,
            List<string> runningMergebots,
            DateTime utcNow)
        {
            MergebotStatus status = runningMergebots.Contains(mergebot.Name) ?
                MergebotStatus.Running : MergebotStatus.Stopped;

            return new MergebotModel(
                mergebot.Name,
                mergebot.Type,
                mergebot.Description,
                status,
                DashboardModelBuilder.GetMergeReportsCount(mergebot.Name, utcNow));
        }

        /// <summary>
        /// Reads the log kept under the DevOps storage path for this bot name.
        /// </summary>
        internal static string GetLog(string mergeBotName)
        {
            return DevopsLogFile.ReadLogFile(DevopsStoragePath.Get(), mergeBotName);
        }
    }
}
