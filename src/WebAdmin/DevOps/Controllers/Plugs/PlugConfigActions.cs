/*
 * Saves, edits and deletes plug configurations in the same shape as the mergebot actions: each
 * public method logs a failure through LogException and rethrows it. A new plug resolves its
 * PlugType from the stored definitions and is saved without being started. Edits and deletes read
 * the running list first and stop a running plug before touching its stored config. An edit then
 * starts the plug again under its new name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Server.Devops;
using Codice.LogWrapper;

using WebAdmin.DevOps.Controllers.Dashboard;
using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    internal static class PlugConfigActions
    {
        internal static void SaveNew(
            string plugTypeName,
            PlugConfigModel model,
            ApiKeyStorage apiKeyStorage,
            string devopsStoragePath)
        {
            try
            {
                DoSaveNew(plugTypeName, model, apiKeyStorage, devopsStoragePath);
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Could not save and start new plug '{0}'", model.DisplayName);
                throw;
            }
        }

        internal static void SaveExisting(
            string oldName,
            PlugConfigModel model,
            ApiKeyStorage apiKeyStorage,
            string devopsStoragePath)
        {
            try
            {
                DoSaveExisting(
                    oldName, model, apiKeyStorage, devopsStoragePath);
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Could not save and start existing mergebot '{0}'", model.DisplayName);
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
                    "Could not stop and delete existing plug '{0}'", name);
                throw;
            }
        }

        /// <summary>
        /// True when any stored plug config has exactly this name, compared ordinally and
        /// case-sensitively.
        /// </summary>
        internal static bool Exists(
            string plugName,
            string devopsStoragePath)
        {
            if (PlugConfigStorage.LoadAllPlugs(devopsStoragePath)
                .Where(m => m.Name == plugName).Count() > 0)
            {
                return true;
            }
            return false;
        }

        static void DoSaveNew(
            string plugTypeName,
            PlugConfigModel model,
            ApiKeyStorage apiKeyStorage,
            string devopsStoragePath)
        {
            List<PlugDefinition> definedPlugs =
                PlugDefinitionStorage.LoadAllPlugs(devopsStoragePath);

            // Throws when no definition has this type name. SaveNew logs and rethrows that error,
            // and at that point nothing has been written yet.
            PlugConfig plugConfig = PlugConfigBuilder.Build(
                plugTypeName,
                GetTypeFromDefinition(plugTypeName, definedPlugs),
                model);

            // The model's API key is written unconditionally here, while an edit writes it only
            // when it is missing.
            apiKeyStorage.Conn.Write(model.ApiKey);
            PlugConfigStorage.SavePlug(devopsStoragePath, plugConfig);
        }

        static void DoSaveExisting(
          string oldName,
          PlugConfigModel model,
          ApiKeyStorage apiKeyStorage,
          string devopsStoragePath)
        {
            List<string> runningPlugs =
                DevopsPlugService.Get().GetRunningPlugs();

            // Captured before the stop below so the plug can be started again afterwards.
            bool wasRunning = runningPlugs.Contains(oldName);

            PlugConfig oldProps =
                FindPlugConfig.Find(oldName,
                    PlugConfigStorage.LoadAllPlugs(devopsStoragePath));

            if (wasRunning)
            {
                Plug.Stop(oldProps.Name);
            }

            // The plug type name and the PlugType come from the stored config, so an edit cannot
            // move a plug to another type.
            PlugConfig newProps = PlugConfigBuilder.Build(
                oldProps.Plug,
                oldProps.Type,
                model);

            // The form may carry a different key; it is added to storage only when it is not
            // already there.
            if (!apiKeyStorage.Conn.Exists(model.ApiKey))
            {
                apiKeyStorage.Conn.Write(model.ApiKey);
            }

            PlugConfigStorage.SavePlug(devopsStoragePath, newProps);

            // On a rename the new config has already been saved, so removing the old name
            // afterwards never leaves the plug without a config.
            if (oldName != newProps.Name)
            {
                PlugConfigStorage.DeletePlug(devopsStoragePath, oldProps.Name);
            }

            // Only a plug that was running before the edit is started, and it is started under its
            // new name.
            if (wasRunning)
            {
                Plug.Start(newProps.Name);
            }
        }

        static PlugType GetTypeFromDefinition(
            string plugTypeName, List<PlugDefinition> availablePlugs)
        {
            // The first definition whose Name matches exactly wins.
            PlugDefinition plugDef = availablePlugs.FirstOrDefault(
                p => p.Name == plugTypeName);

            if (plugDef == null)
            {
                throw new Exception(
                    string.Format(
                        "Impossible to find the PlugType for '{0}'.",
                        plugTypeName));
            }

            return plugDef.Type;
        }

        static void DoDelete(
            string name,
            string devopsStoragePath)
        {
            List<string> runningPlugs =
                DevopsPlugService.Get().GetRunningPlugs();

            bool wasRunning = runningPlugs.Contains(name);

            // A running plug is stopped before its config is deleted.
            if (wasRunning)
            {
                Plug.Stop(name);
            }
            PlugConfigStorage.DeletePlug(devopsStoragePath, name);
        }

        /// <summary>
        /// Logs the formatted message with the exception text as an error, and the stack trace at
        /// debug level.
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
            LogManager.GetLogger("plugconfigactions");
    }
}
