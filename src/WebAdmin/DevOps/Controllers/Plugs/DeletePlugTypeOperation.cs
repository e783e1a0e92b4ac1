/*
 * Deletes a plug type together with every plug configured from it, after checking that no mergebot
 * configuration refers to any of those plugs. It also provides the template scan that
 * DeletePlugOperation uses. Given a mergebot type and a plug type, the scan loads that mergebot's
 * template and collects the qualified names of all entries, at any depth, that accept the plug
 * type. The usage check then walks each mergebot's JSON configuration and throws when a field at
 * one of those names holds one of the plug names being removed. Only after the check passes are
 * the plugs deleted, with the definition file last.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using Newtonsoft.Json.Linq;

using Codice.CM.Server.Devops;

using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.ConfigUi;
using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    internal static class DeletePlugTypeOperation
    {
        internal static void Delete(
            string plugTypeName,
            string devopsStoragePath)
        {
            // LoadAllPlugs runs once here, but Where is lazy. The filter is applied again each
            // time plugs is enumerated: once for the name list and once in the delete loop.
            var plugs = PlugConfigStorage
                .LoadAllPlugs(devopsStoragePath)
                .Where(m => m.Plug == plugTypeName);

            string filePath = PlugDefinitionStorage.FindDefinitionFilePath(
                devopsStoragePath,
                plugTypeName);

            PlugDefinition plugType = PlugDefinitionStorage.LoadPlug(filePath);

            // The check comes before any delete, so a thrown exception leaves the plugs and the
            // definition file untouched.
            EnsurePlugTypeIsNotUsed(
                plugType.Type,
                plugTypeName,
                plugs.Select(m => m.Name).ToList(),
                devopsStoragePath);

            foreach (var plug in plugs)
            {
                PlugConfigActions.Delete(plug.Name, devopsStoragePath);
            }

            // The definition file goes last, after the plugs built from it.
            PlugDefinitionStorage.DeletePlug(filePath);
        }

        internal static List<string> GetQualifiedPlugNamesInTemplate(
            string mergebotTypeName,
            PlugType plugType,
            string devopsStoragePath)
        {
            List<string> qualifiedPlugNames = new List<string>();

            PlugDefinition mergeBotDefinition = MergebotDefinitionStorage
                .LoadAllMergebots(devopsStoragePath)
                .Where(m => m.Name == mergebotTypeName)
                .FirstOrDefault();
            // A mergebot whose type has no stored definition yields an empty list, so callers skip
            // it.
            if (mergeBotDefinition == null)
                return qualifiedPlugNames;

            // The template path comes from the mergebot definition and is passed through
            // BuiltInVar.Replace with the storage path before loading.
            string templateFile = BuiltInVar.Replace(devopsStoragePath, mergeBotDefinition.Template);
            List<TemplateEntry> templateEntries = TemplateStorage.Load(templateFile);

            FindQualifiedPlugNameInTemplateEntries(
                templateEntries,
                qualifiedPlugNames,
                plugType,
                null);

            return qualifiedPlugNames;
        }

        /// <summary>
        /// Depth-first walk that appends to result. A matching entry is added, and its children are
        /// still scanned. Example: if entry A holds child B and only B accepts the type, result
        /// gets one name, built from A's qualified name and B's name.
        /// </summary>
        public static void FindQualifiedPlugNameInTemplateEntries(List<TemplateEntry> templateEntries,
            List<string> result, PlugType plugType, string parentQualifiedName)
        {
            foreach (TemplateEntry entry in templateEntries)
            {
                string qualifiedName = QualifiedName.GetQualifiedName(parentQualifiedName, entry.Name);

                if (MergebotConfigUIBuilder.IsEntryOfPlugType(entry, plugType))
                {
                    result.Add(qualifiedName);
                }

                if (entry.Items != null)
                {
                    FindQualifiedPlugNameInTemplateEntries(entry.Items, result, plugType, qualifiedName);
                }
            }
        }

        static void EnsurePlugTypeIsNotUsed(
            PlugType plugType,
            string plugTypeName,
            List<string> configuredPlugs,
            string devopsStoragePath)
        {
            var mergebots = MergebotConfigStorage.LoadAllMergebots(devopsStoragePath);

            foreach (var mergebot in mergebots)
            {
                var qualifiedPlugNames = GetQualifiedPlugNamesInTemplate(mergebot.Type, plugType, devopsStoragePath);
                if (qualifiedPlugNames.Count == 0)
                    continue;

                List<ConfigEntry> configEntries = JsonConfig.ReadJsonObject(JObject.Parse(mergebot.Configuration));
                foreach(var configEntry in configEntries)
                {
                    EnsurePlugTypeIsNotUsedInConfigEntry(
                        configEntry,
                        plugType,
                        plugTypeName,
                        mergebot.Name,
                        qualifiedPlugNames,
                        configuredPlugs,
                        null);
                }
            }
        }

        static void EnsurePlugTypeIsNotUsedInConfigEntry(ConfigEntry entry,
            PlugType plugType,
            string plugTypeName,
            string mergebotName,
            List<string> qualifiedPlugNames,
            List<string> configuredPlugs,
            string parentQualifiedName)
        {
            string qualifiedName = QualifiedName.GetQualifiedName(parentQualifiedName, entry.Name);

            // A field counts only if its qualified name is a plug slot of this type and its value
            // is one of this type's plug names. Unrelated fields that happen to hold the same text
            // are therefore ignored.
            if (qualifiedPlugNames.Contains(qualifiedName) && 
                configuredPlugs.Contains(entry.Value)) 
            {
                throw new Exception(string.Format("Cannot delete '{0}'. Mergebot '{1}' uses a configuration of this plug type ('{2}'). Ensure that any mergebot uses this plug type and try again.",
                    plugTypeName,
                    mergebotName,
                    entry.Value));
            }

            // Leaf entries end the recursion.
            if (entry.Items == null)
               return; 

            foreach (ConfigEntry childEntry in entry.Items)
            {
                EnsurePlugTypeIsNotUsedInConfigEntry(
                    childEntry,
                    plugType,
                    plugTypeName,
                    mergebotName,
                    qualifiedPlugNames,
                    configuredPlugs,
                    qualifiedName);
            }
        }
    }
}
