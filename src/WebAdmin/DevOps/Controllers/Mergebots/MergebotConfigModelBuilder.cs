/*
 * Produces the configuration form model for a mergebot: blank for a new bot of a chosen type, or
 * filled from a stored config for editing. Both paths load the type's template, the configured
 * plugs grouped by kind, and the profile field names. They pass these, with the user's API keys,
 * to MergebotConfigUIBuilder, which turns the template and its values into UI fields. The
 * BuildUpdated methods rebuild that model from storage and then apply a posted form to it, so the
 * values the user entered are restored on freshly built fields. Creation prefills only the
 * plastic_server entry, with this machine's name and server port.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Server;
using Codice.CM.Server.Devops;

using Newtonsoft.Json.Linq;

using WebAdmin.DevOps.Controllers.ConfigUI;
using WebAdmin.DevOps.Controllers.Mergebots;
using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.ConfigUi;
using WebAdmin.WebApi.Controllers.Profile;
using WebAdmin.WebApi.Controllers.Template;
using WebAdmin.WebApi.Models;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    public static class MergebotConfigModelBuilder
    {
        /// <summary>
        /// Returns null only when no mergebot definitions exist at all. An unknown type name falls
        /// back to the first definition, so a mismatched name still yields a form, but for a
        /// different type.
        /// </summary>
        public static MergebotConfigModel BuildForCreation(
            string mergebotTypeName,
            List<UserApiKey> apiKeys)
        {
            string devopsPath = DevopsStoragePath.Get();

            List<PlugDefinition> mergeBotDefinitions =
                MergebotDefinitionStorage.LoadAllMergebots(devopsPath);

            if (mergeBotDefinitions == null || mergeBotDefinitions.Count == 0)
                return null;

            PlugDefinition mergeBotDef = mergeBotDefinitions.FirstOrDefault(
                m => m.Name == mergebotTypeName);

            if (mergeBotDef == null)
                mergeBotDef = mergeBotDefinitions[0];

            // The definition's template path goes through BuiltInVar.Replace with the storage path
            // before the template is loaded.
            List<TemplateEntry> mergeBotTemplateEntries = TemplateStorage.Load(
                BuiltInVar.Replace(devopsPath, mergeBotDef.Template));

            List<PlugConfig> availablePlugs = PlugConfigStorage.LoadAllPlugs(devopsPath);

            List<TemplateEntry> profileTemplateEntries =
                ProfileTemplateStorage.Load(ProfileTemplateStorage.GetFilePath());

            MergebotConfigModel model = new MergebotConfigModel()
            {
                ConfigurationFields = MergebotConfigUIBuilder.BuildMergebotUI(
                    mergeBotTemplateEntries,
                    BuildDefaultConfigEntries(mergeBotTemplateEntries),
                    apiKeys,
                    FindPlugsOfType(PlugType.IssueTracker, availablePlugs),
                    FindPlugsOfType(PlugType.ContinuousIntegration, availablePlugs),
                    FindPlugsOfType(PlugType.Notifier, availablePlugs),
                    ProfileFieldNames.Get(profileTemplateEntries).ToArray())
            };

            return model;
        }

        /// <summary>
        /// Returns null when no stored config has this name. When the config's type has no
        /// definition, the model still carries the name, description and run state, but no
        /// ConfigurationFields.
        /// </summary>
        public static MergebotConfigModel BuildForEdition(
            string mergebotConfigName,
            List<UserApiKey> apiKeys)
        {
            string devopsPath = DevopsStoragePath.Get();

            MergebotConfig selectedMergebotConfig =
                FindMergebotConfig.Find(
                    mergebotConfigName,
                    MergebotConfigStorage.LoadAllMergebots(devopsPath));

            if (selectedMergebotConfig == null)
                return null;

            PlugDefinition mergebotDefinition = FindMergebotDefinition.Find(
                selectedMergebotConfig.Type,
                MergebotDefinitionStorage.LoadAllMergebots(devopsPath));

            MergebotConfigModel model = new MergebotConfigModel()
            {
                DisplayName = selectedMergebotConfig.Name,
                Description = selectedMergebotConfig.Description,
                IsRunning =
                    DevopsMergebotService.Get().GetRunningMergebots().Contains(mergebotConfigName),
            };

            List<PlugConfig> availablePlugs = PlugConfigStorage.LoadAllPlugs(devopsPath);

            List<TemplateEntry> profileTemplateEntries =
                ProfileTemplateStorage.Load(ProfileTemplateStorage.GetFilePath());

            if (mergebotDefinition == null)
                return model;

            // Current values come from the stored configuration JSON, parsed with JObject.Parse;
            // malformed JSON there throws at this point.
            model.ConfigurationFields = MergebotConfigUIBuilder.BuildMergebotUI(
                TemplateStorage.Load(BuiltInVar.Replace(devopsPath, mergebotDefinition.Template)),
                JsonConfig.ReadJsonObject(
                    JObject.Parse(selectedMergebotConfig.Configuration)),
                apiKeys,
                FindPlugsOfType(PlugType.IssueTracker, availablePlugs),
                FindPlugsOfType(PlugType.ContinuousIntegration, availablePlugs),
                FindPlugsOfType(PlugType.Notifier, availablePlugs),
                ProfileFieldNames.Get(profileTemplateEntries).ToArray());
            return model;
        }

        /// <summary>
        /// Rebuilds the edit form from storage for oldMergebotName, keeps the display name and
        /// description from baseModel, and applies the posted form values to the rebuilt fields.
        /// Because it starts from storage rather than from baseModel, the set of fields always
        /// follows the current template.
        /// </summary>
        internal static MergebotConfigModel BuildUpdatedModelForEdition(
            string oldMergebotName,
            MergebotConfigModel baseModel,
            IDictionary<string, string> form,
            List<UserApiKey> apiKeys)
        {
            MergebotConfigModel model = BuildForEdition(
                oldMergebotName,
                apiKeys);

            model.DisplayName = baseModel.DisplayName;
            model.Description = baseModel.Description;

            // The empty prefix starts each update at the root; each top-level field is given the
            // whole form.
            foreach (object configurationField in model.ConfigurationFields)
                ConfigurationUpdater.UpdateEntry(string.Empty, configurationField, form);

            return model;
        }

        /// <summary>
        /// Works like the edition variant, but starts from the type's creation defaults, so the
        /// plastic_server prefill is in place before the form values are applied.
        /// </summary>
        internal static MergebotConfigModel BuildUpdatedModelForCreation(
            MergebotConfigModel baseModel,
            IDictionary<string, string> form,
            List<UserApiKey> apiKeys,
            string mergebotType)
        {
            MergebotConfigModel model = BuildForCreation(
                mergebotType,
                apiKeys);

            model.DisplayName = baseModel.DisplayName;
            model.Description = baseModel.Description;

            foreach (object configurationField in model.ConfigurationFields)
                ConfigurationUpdater.UpdateEntry(string.Empty, configurationField, form);

            return model;
        }

        /// <summary>
        /// Returns the names of the configured plugs of the given type, in storage order, or an
        /// empty array when none match.
        /// </summary>
        static string[] FindPlugsOfType(PlugType type, List<PlugConfig> availablePlugs)
        {
            return availablePlugs.Where(
                plug => plug.Type == type).Select(
                    plug => plug.Name).ToArray();
        }

        /// <summary>
        /// Prefills only the template entry whose type is plastic_server; if the template has no
        /// such entry, no defaults are set. Example: on a machine named BUILD01 whose server port
        /// is 8087, the entry's value is BUILD01:8087.
        /// </summary>
        static List<ConfigEntry> BuildDefaultConfigEntries(
            List<TemplateEntry> templateEntries)
        {
            string plasticServerTemplateEntryName;
            if (!TemplateEntryFinder.TryGetEntryByType(templateEntries, "plastic_server",
                    out plasticServerTemplateEntryName))
                return new List<ConfigEntry>();

            string plasticServerValue = string.Format(
                "{0}:{1}",
                System.Environment.MachineName,
                ServerConf.Get().Port.Number);

            return WebAdmin.WebApi.Controllers.Config.ConfigBuilder.BuildConfig(new Dictionary<string, string>
            {
                {plasticServerTemplateEntryName, plasticServerValue}
            });
        }
    }
}
