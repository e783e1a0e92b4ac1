/*
 * Builds the plug edit model shown in the form, either for a new plug from a type's template or
 * for an existing plug from its stored config. Both paths load the template named in the
 * definition after BuiltInVar.Replace resolves it against the storage path. PlugConfigUIBuilder
 * then lays out the fields, filled with the given values. The BuildUpdated methods rebuild such a
 * model from storage, copy the name, key and start flag from the posted model, and then apply the
 * form values field by field.
 */
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using Codice.CM.Server.Devops;
using WebAdmin.DevOps.Controllers.ConfigUI;
using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.ConfigUi;
using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    internal static class PlugConfigModelBuilder
    {
        internal static PlugConfigModel BuildForCreation(
            string plugTypeName, PlugType? plugType, string apiKey)
        {
            string devopsStoragePath = DevopsStoragePath.Get();

            List<PlugDefinition> availableTypes =
                LoadPlugTypes(devopsStoragePath, plugType);

            // Returns null when no definitions exist, or when none has the requested PlugType.
            if (availableTypes == null || availableTypes.Count == 0)
            {
                return null;
            }

            PlugConfigModel model = new PlugConfigModel();

            PlugDefinition plugDefinition = availableTypes.FirstOrDefault(
                m => m.Name == plugTypeName);
            // An unknown type name falls back to the first available definition, so the form still
            // shows that type's fields.
            if (plugDefinition == null)
            {
                plugDefinition = availableTypes[0];
            }

            model.ConfigurationFields = PlugConfigUIBuilder.BuildPlugUI(
                TemplateStorage.Load(BuiltInVar.Replace(
                    devopsStoragePath, plugDefinition.Template)),
                new List<ConfigEntry>());

            model.ApiKey = apiKey;
            // New plugs default to starting automatically.
            model.StartAutomatically = true;

            return model;
        }

        internal static PlugConfigModel BuildForEdition(string plugName)
        {
            string devopsStoragePath = DevopsStoragePath.Get();

            PlugConfig plugConfig = FindPlugConfig.Find(plugName,
                PlugConfigStorage.LoadAllPlugs(devopsStoragePath));
            // Returns null when no stored plug has this name.
            if (plugConfig == null)
            {
                return null;
            }

            PlugDefinition plugDefinition = FindPlugDefinition.Find(plugConfig.Plug,
                PlugDefinitionStorage.LoadAllPlugs(devopsStoragePath));

            PlugConfigModel model = new PlugConfigModel();

            model.DisplayName = plugConfig.Name;
            model.ApiKey = plugConfig.ApiKey;
            model.StartAutomatically = plugConfig.Start;

            // Saved values are read back from the JSON configuration, so the fields show what was
            // stored.
            model.ConfigurationFields = PlugConfigUIBuilder.BuildPlugUI(
                TemplateStorage.Load(BuiltInVar.Replace(
                    devopsStoragePath, plugDefinition.Template)),
                JsonConfig.ReadJsonObject(JObject.Parse(plugConfig.Configuration)));

            return model;
        }

        internal static PlugConfigModel BuildUpdatedModelForCreation(
            PlugConfigModel baseModel,
            IDictionary<string, string> form,
            string plugTypeName,
            PlugType? plugType)
        {
            // The model is rebuilt from the template rather than taken from the post, so only
            // fields the template defines are kept.
            PlugConfigModel model = BuildForCreation(
                plugTypeName, plugType, baseModel.ApiKey);

            model.DisplayName = baseModel.DisplayName;
            model.ApiKey = baseModel.ApiKey;
            model.StartAutomatically = baseModel.StartAutomatically;

            foreach (object entry in model.ConfigurationFields)
            {
                // Each field takes its value from the form, starting with an empty key prefix.
                ConfigurationUpdater.UpdateEntry(
                    string.Empty, entry, form);
            }

            return model;
        }

        internal static PlugConfigModel BuildUpdatedModelForEdition(
            string oldPlugName,
            PlugConfigModel baseModel,
            IDictionary<string, string> form)
        {
            PlugConfigModel model = BuildForEdition(oldPlugName);

            model.DisplayName = baseModel.DisplayName;
            model.ApiKey = baseModel.ApiKey;
            model.StartAutomatically = baseModel.StartAutomatically;

            foreach (object entry in model.ConfigurationFields)
            {
                ConfigurationUpdater.UpdateEntry(
                    string.Empty, entry, form);
            }

            return model;
        }

        internal static List<PlugDefinition> LoadPlugTypes(
            string devopsStoragePath, PlugType? plugType)
        {
            // No PlugType means every definition; otherwise only definitions of that type are
            // returned.
            if (!plugType.HasValue)
            {
                return PlugDefinitionStorage.LoadAllPlugs(devopsStoragePath);
            }
            return PlugDefinitionStorage.LoadAllPlugs(devopsStoragePath)
                .Where(m => m.Type == plugType.Value)
                .ToList();
        }
    }
}
