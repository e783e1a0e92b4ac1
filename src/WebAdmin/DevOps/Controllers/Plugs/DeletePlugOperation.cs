/*
 * Deletes one configured plug by name, but first refuses if any mergebot configuration still
 * points at it. For each stored mergebot it asks DeletePlugTypeOperation which template fields
 * hold plugs of this plug's type. It then walks the mergebot's JSON configuration tree, building
 * each entry's qualified name from its parents. It throws on the first field that is one of those
 * slots and whose value equals the plug name. The check runs before PlugConfigActions.Delete, so a
 * thrown exception leaves the plug stored.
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
    internal static class DeletePlugOperation
    {
        internal static void Delete(
            string plugName,
            string devopsStoragePath)
        {
            PlugConfig plug = PlugConfigStorage
                .LoadAllPlugs(devopsStoragePath)
                .Where(m => m.Name == plugName)
                .FirstOrDefault();
            // An unknown plug name is a silent no-op, not an error.
            if (plug == null)
                return;

            EnsurePlugIsNotUsed(plug.Type, plugName, devopsStoragePath);

            PlugConfigActions.Delete(plugName, devopsStoragePath);
        }

        static void EnsurePlugIsNotUsed(
            PlugType plugType,
            string plugName,
            string devopsStoragePath)
        {
            var mergebots = MergebotConfigStorage.LoadAllMergebots(devopsStoragePath);

            foreach (var mergebot in mergebots)
            {
                var qualifiedPlugNames = DeletePlugTypeOperation
                    .GetQualifiedPlugNamesInTemplate(mergebot.Type, plugType, devopsStoragePath);
                // A mergebot whose template has no slot for this plug type cannot reference the
                // plug, so its configuration is not parsed.
                if (qualifiedPlugNames.Count == 0)
                    continue;

                List<ConfigEntry> configEntries = JsonConfig.ReadJsonObject(JObject.Parse(mergebot.Configuration));
                foreach (var configEntry in configEntries)
                {
                    EnsurePlugIsNotUsedInConfigEntry(
                        configEntry,
                        plugName,
                        mergebot.Name,
                        qualifiedPlugNames,
                        null);
                }
            }
        }

        static void EnsurePlugIsNotUsedInConfigEntry(
            ConfigEntry entry,
            string plugName,
            string mergebotName,
            List<string> qualifiedPlugNames,
            string parentQualifiedName)
        {
            // The root call passes a null parent, and each recursive call passes the current
            // qualified name. Nested entries are therefore matched by their full path, not just
            // their own name.
            string qualifiedName = QualifiedName.GetQualifiedName(parentQualifiedName, entry.Name);

            if (qualifiedPlugNames.Contains(qualifiedName) &&
                plugName == entry.Value)
            {
                throw new Exception(string.Format("Cannot delete '{0}'. Mergebot '{1}' uses it. Ensure that any mergebot uses it and try again.",
                    plugName,
                    mergebotName));
            }

            // Leaf entries end the recursion.
            if (entry.Items == null)
               return; 

            foreach (ConfigEntry childEntry in entry.Items)
            {
                EnsurePlugIsNotUsedInConfigEntry(
                    childEntry,
                    plugName,
                    mergebotName,
                    qualifiedPlugNames,
                    qualifiedName);
            }
        }
    }
}
