/*
 * Saves, edits and deletes mergebot configurations, and keeps their running state and their plugs
 * in step. Each public action runs its Do* worker inside a try block that logs a failure through
 * LogException and rethrows it. StartAllConfiguredPlugs is the exception: it only logs. The
 * workers read the running list from the mergebot service first, stop a running mergebot before
 * its stored config changes, and start it again afterwards. MergebotConfigBuilder turns the edited
 * model's fields into the JSON configuration stored with each mergebot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using Codice.CM.Server.Devops;
using Codice.LogWrapper;

using WebAdmin.DevOps.Controllers.Dashboard;
using WebAdmin.DevOps.Controllers.Plugs;
using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using WebAdmin.WebApi.Controllers.ConfigUi;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal static class MergebotConfigActions
    {
        internal static void SaveNew(
            string mergebotType,
            MergebotConfigModel configModel,
            ApiKeyStorage apiKeyStorage,
            string devopsStoragePath)
        {
            try
            {
                DoSaveNew(mergebotType, configModel, apiKeyStorage, devopsStoragePath);
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Could not save and start new mergebot '{0}'", configModel.DisplayName);
                throw;
            }
        }

        internal static void SaveExisting(
            string oldName,
            MergebotConfigModel configModel,
            string devopsStoragePath)
        {
            try
            {
                DoSaveExisting(oldName, configModel, devopsStoragePath);
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Could not save and start existing mergebot '{0}'", configModel.DisplayName);
                throw;
            }
        }

        internal static void Delete(
            string name,
            string devopsStoragePath)
        {
            try
            {
                DoDelete(name, devopsStoragePath);
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Could not stop and delete existing mergebot '{0}'", name);
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the edit model from the stored config with an empty API key list, then starts
        /// any of its plugs that are not running. Errors are logged but not rethrown, so callers
        /// never see them.
        /// </summary>
        internal static void StartAllConfiguredPlugs(
            string mergebotName)
        {
            try
            {
                MergebotConfigModel model =
                    MergebotConfigModelBuilder.BuildForEdition(mergebotName,
                        new List<WebApi.Models.UserApiKey>());

                StartConfiguredPlugs(model);
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Could not start configured plugs for mergebot '{0}'", mergebotName);
            }
        }

        /// <summary>
        /// True when any stored mergebot has exactly this name. The comparison is ordinal and
        /// case-sensitive, so 'Bot' and 'bot' count as different.
        /// </summary>
        internal static bool Exists(
            string mergebotName,
            string devopsStoragePath)
        {
            if (MergebotConfigStorage.LoadAllMergebots(devopsStoragePath)
                .Where(m => m.Name == mergebotName).Count() > 0)
            {
                return true;
            }
            return false;
        }

        static void DoSaveNew(
            string mergebotType,
            MergebotConfigModel configModel,
            ApiKeyStorage apiKeyStorage,
            string devopsStoragePath)
        {
            // A fresh API key is generated and written to key storage before the config that
            // refers to it is saved.
            string generatedKey = GenerateApiKey.
                Generate(apiKeyStorage);

            apiKeyStorage.Conn.Write(generatedKey);

            MergebotConfig mergebot = MergebotConfigBuilder.
                Build(mergebotType, configModel, generatedKey);

            MergebotConfigStorage.
                SaveMergebot(devopsStoragePath, mergebot);

            // Only the plugs referenced by the fields are started here; the new mergebot itself is
            // not started by this method.
            StartConfiguredPlugs(configModel);
        }

        static void DoSaveExisting(
            string oldName,
            MergebotConfigModel configModel,
            string devopsStoragePath)
        {
            List<string> runningMergebots =
                DevopsMergebotService.Get().GetRunningMergebots();

            // Running state is captured before anything changes, because the stop below would
            // otherwise hide it.
            bool wasRunning = runningMergebots.Contains(oldName);

            MergebotConfig oldProps =
                FindMergebotConfig.Find(oldName,
                    MergebotConfigStorage.LoadAllMergebots(devopsStoragePath));

            if (wasRunning)
            {
                Mergebot.Stop(oldProps.Name);
            }

            // The type and API key come from the stored config, so an edit can change the name,
            // description and fields but not the type or the key.
            MergebotConfig newProps =
                MergebotConfigBuilder.Build(
                    oldProps.Type,
                    configModel,
                    oldProps.ApiKey);

            // The new config is saved before the old one is deleted. A failure in between
            // therefore leaves both configs rather than neither.
            MergebotConfigStorage.SaveMergebot(devopsStoragePath, newProps);

            // On a rename, for example from 'bot-a' to 'bot-b', the save above writes 'bot-b' and
            // this step removes 'bot-a'.
            if (oldName != newProps.Name)
            {
                MergebotConfigStorage.DeleteMergebot(devopsStoragePath, oldProps.Name);
            }

            // A mergebot that was stopped before the edit stays stopped, and its plugs are not
            // started.
            if (!wasRunning)
            {
                return;
            }

            // Plugs are started before the mergebot, so the ones its configuration refers to are
            // running when it starts.
            StartConfiguredPlugs(configModel);

            Mergebot.Start(newProps.Name);
        }

        static void DoDelete(
            string name,
            string devopsStoragePath)
        {
            List<string> runningMergebots =
                DevopsMergebotService.Get().GetRunningMergebots();

            bool wasRunning = runningMergebots.Contains(name);

            // A running mergebot is stopped before its config is deleted.
            if (wasRunning)
            {
                Mergebot.Stop(name);
            }
            MergebotConfigStorage.DeleteMergebot(devopsStoragePath, name);
        }

        static void StartConfiguredPlugs(MergebotConfigModel config)
        {
            IDevopsPlugService service = Plugs.DevopsPlugService.Get();

            // The running list is read once; a plug started in the loop below is not added to it.
            List<string> runningPlugs = service.GetRunningPlugs();

            List<string> plugs = MergebotConfigModelFinder.
                FindConfiguredPlugs(config.ConfigurationFields);

            foreach (string plug in plugs)
            {
                if (!runningPlugs.Contains(plug))
                {
                    service.StartPlug(plug);
                }
            }
        }

        /// <summary>
        /// Writes the formatted message and the exception text at error level, and the stack trace
        /// separately at debug level.
        /// </summary>
        static void LogException(
            Exception ex, string formatMsg, params object[] args)
        {
            mLog.ErrorFormat("{0}: {1}",
                string.Format(formatMsg, args),
                ex.Message);
            mLog.DebugFormat("StackTrace:{0}{1}",
                Environment.NewLine,
                ex.StackTrace);
        }

        static readonly ILog mLog =
            LogManager.GetLogger("mergebotconfigactions");
    }

    internal static class MergebotConfigBuilder
    {
        /// <summary>
        /// Converts the UI fields into a JSON configuration through the UI-result, config and JSON
        /// builders. Name comes from the display name, and Start is always set to true.
        /// </summary>
        internal static MergebotConfig Build(
            string mergebotType, MergebotConfigModel configModel, string connApiKey)
        {
            JObject jsonConfig = JsonConfig.BuildJsonObject(
                ConfigBuilder.BuildFromUIResult(
                    MergebotConfigUIResult.Build(configModel.ConfigurationFields)));

            MergebotConfig mergebot = new MergebotConfig()
            {
                Name = configModel.DisplayName,
                Description = configModel.Description,
                Type = mergebotType,
                ApiKey = connApiKey,
                Start = true,
                Configuration = jsonConfig.ToString()
            };

            return mergebot;
        }
    }
}
