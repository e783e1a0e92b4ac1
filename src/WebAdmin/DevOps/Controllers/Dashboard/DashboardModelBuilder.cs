/*
 * Builds the view models for the DevOps dashboard by joining stored configuration with live server
 * state. Build reads the storage path once and passes it to the mergebot and plug readers. Each
 * reader loads the stored configs, asks the matching server service which names are running, and
 * turns each config into a model through a per-item builder. Mergebots get a Running or Stopped
 * status and a merge report count; plugs get a Connected or NotConnected status and a built-in
 * flag taken from the plug definitions. The single-item readers reuse the same per-item builders,
 * so a detail view matches its dashboard row.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.Devops;

using WebAdmin.DevOps.Controllers.Mergebots;
using WebAdmin.DevOps.Controllers.Plugs;
using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers.Devops.Data.Mergebots;

namespace WebAdmin.DevOps.Controllers.Dashboard
{
    internal static class DashboardModelBuilder
    {
        /// <summary>
        /// Either list can come back empty: when nothing is configured, or when the relevant server
        /// service is unavailable.
        /// </summary>
        internal static DashboardModel Build()
        {
            DashboardModel model = new DashboardModel();

            String devopsPath = DevopsStoragePath.Get();

            model.Mergebots = ReadMergebotModels(devopsPath);
            model.Plugs = ReadPlugModels(devopsPath);

            return model;
        }

        /// <summary>
        /// Returns null when no config has this name or when the mergebot service is unavailable.
        /// Otherwise it builds the same model the dashboard row would show, with the report count
        /// taken at the current UTC time.
        /// </summary>
        internal static MergebotModel ReadMergebotModel(string name)
        {
            string devopsPath = DevopsStoragePath.Get();

            MergebotConfig config = FindMergebotConfig.Find(
                name, MergebotConfigStorage.LoadAllMergebots(devopsPath));
            if (config == null)
                return null;

            if (DevopsMergebotService.Get() == null)
                return null;

            List<string> runningMergebots = DevopsMergebotService.Get().GetRunningMergebots();

            return BuildMergebotModel(config, runningMergebots, DateTime.UtcNow);
        }

        /// <summary>
        /// Like ReadMergebotModel but for plugs: it returns null when the name is not configured or
        /// the plug service is unavailable. Plug definitions are loaded only after both checks
        /// pass, because they are needed only for the built-in flag.
        /// </summary>
        internal static PlugModel ReadPlugModel(string name)
        {
            string devopsPath = DevopsStoragePath.Get();

            PlugConfig config = FindPlugConfig.Find(name,
                PlugConfigStorage.LoadAllPlugs(devopsPath));

            if (config == null)
                return null;

            if (DevopsPlugService.Get() == null)
                return null;

            List<string> runningPlugs = DevopsPlugService.Get().GetRunningPlugs();

            List<PlugDefinition> plugDefinitions =
                PlugDefinitionStorage.LoadAllPlugs(devopsPath);
            return BuildPlugModel(config, plugDefinitions, runningPlugs);
        }

        /// <summary>
        /// Counts the reports in the file that MergeReportsStorage maps to this bot name and time.
        /// The same name with a different utcNow can resolve to a different file and give a
        /// different count. MergebotTypesModelBuilder also calls this.
        /// </summary>
        internal static int GetMergeReportsCount(string name, DateTime utcNow)
        {
            string reportPath = MergeReportsStorage.
                GetFilePath(name, utcNow);

            var mergeReports = MergeReportsStorage.Load(reportPath);

            return mergeReports.Count;
        }

        static List<MergebotModel> ReadMergebotModels(String devopsPath)
        {
            List<MergebotConfig> availableMergebots = MergebotConfigStorage.LoadAllMergebots(devopsPath);

            List<MergebotModel> models = new List<MergebotModel>(availableMergebots.Count);

            if (availableMergebots.Count == 0)
                return models;

            // Without the service no run status is known, so the result stays empty even though
            // configs exist; ReadMergebotModel returns null in the same case.
            if (DevopsMergebotService.Get() == null)
                return models;

            List<string> runningMergeBots = DevopsMergebotService.Get().GetRunningMergebots();
            // Read once so that every row in this list is counted for the same instant, rather
            // than drifting while the loop runs.
            DateTime utcNow = DateTime.UtcNow;
            foreach (MergebotConfig availableMergebot in availableMergebots)
            {
                models.Add(BuildMergebotModel(availableMergebot, runningMergeBots, utcNow));
            }

            return models;
        }

        static MergebotModel BuildMergebotModel(
            MergebotConfig config,
            List<string> runningMergeBots,
            DateTime utcNow)
        {
            return new MergebotModel(
                config.Name,
                config.Type,
                config.Description,
                GetMergeBotStatus(config.Name, runningMergeBots),
                GetMergeReportsCount(config.Name, utcNow));
        }

        /// <summary>
        /// The match is exact and case-sensitive, since List.Contains uses the default string
        /// comparer. Any name the service does not report, including one that differs only in case,
        /// is Stopped.
        /// </summary>
        static MergebotStatus GetMergeBotStatus(string name, List<string> runningMergeBots)
        {
            if (!runningMergeBots.Contains(name))
                return MergebotStatus.Stopped;

            return MergebotStatus.Running;
        }

        static List<PlugModel> ReadPlugModels(String devopsPath)
        {
            List<PlugConfig> availablePlugs = PlugConfigStorage.LoadAllPlugs(devopsPath);

            List<PlugModel> models = new List<PlugModel>(availablePlugs.Count);

            if (availablePlugs.Count == 0)
                return models;

            if (DevopsPlugService.Get() == null)
                return models;

            List<string> runningPlugs = DevopsPlugService.Get().GetRunningPlugs();

            List<PlugDefinition> plugDefinitions =
                PlugDefinitionStorage.LoadAllPlugs(devopsPath);
            foreach (PlugConfig availablePlug in availablePlugs)
            {
                models.Add(BuildPlugModel(availablePlug, plugDefinitions, runningPlugs));
            }

            return models;
        }

        static PlugModel BuildPlugModel(
            PlugConfig config,
            List<PlugDefinition> plugDefinitions,
            List<string> runningPlugs)
        {
            return new PlugModel(
                config.Name,
                config.Plug,
                IsBuiltIn(config.Plug, plugDefinitions),
                GetPlugStatus(config.Name, runningPlugs));
        }

        /// <summary>
        /// A plug whose definition cannot be found is reported as not built-in instead of failing.
        /// </summary>
        static bool IsBuiltIn(string plug, List<PlugDefinition> plugDefinitions)
        {
            PlugDefinition definition = FindPlugDefinition.Find(plug, plugDefinitions);
            return definition != null && definition.BuiltIn;
        }

        /// <summary>
        /// Follows the same exact-match rule as GetMergeBotStatus: any name the plug service does
        /// not list is NotConnected.
        /// </summary>
        static PlugStatus GetPlugStatus(string name, List<string> runningPlugs)
        {
            if (!runningPlugs.Contains(name))
                return PlugStatus.NotConnected;

            return PlugStatus.Connected;
        }
    }
}
