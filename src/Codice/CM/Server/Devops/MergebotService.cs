/*
 * Keeps the set of mergebot processes the server runs and lets callers start, stop, re-check and
 * list them by name. Init loads every stored mergebot configuration and starts those marked to
 * start whose definition is found. It keeps the resulting process records in one list. The
 * interface methods look records up in that list by case-insensitive name and hand the process
 * work to PlugProcess. The list is only touched under mSyncLock, and Stop sets it to null, after
 * which the methods that take the lock return at that point. Per-bot failures at startup and
 * shutdown are logged so one bad bot does not block the rest.
 */
using System;
using System.Collections.Generic;
using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    internal class MergebotService : IDevopsMergebotService
    {
        /// <summary>
        /// Starts the configured mergebots and assigns the list before the instance reaches any
        /// caller, so no lock is needed here. TryStartMergebots returns a list even when nothing
        /// starts, so a new service is always in the running state.
        /// </summary>
        internal static MergebotService Init(
            string devopsPath,
            string webSocketServer,
            string apiServer)
        {
            MergebotService result = new MergebotService(
                devopsPath, webSocketServer, apiServer);
            result.mRunningMergebots = TryStartMergebots(
                devopsPath, webSocketServer, apiServer);
            return result;
        }

        /// <summary>
        /// Takes the list out and nulls it under the lock, so concurrent calls see the stopped
        /// state at once. The processes are then killed outside the lock. A second call finds null
        /// and returns.
        /// </summary>
        internal void Stop()
        {
            List<PlugProcess.Info> toStop;
            lock (mSyncLock)
            {
                if (mRunningMergebots == null)
                    return;

                toStop = mRunningMergebots;
                mRunningMergebots = null;
            }

            TryStopMergebots(toStop,  mDevopsPath);
        }

        /// <summary>
        /// Config and definition are loaded from disk before taking the lock and throw when
        /// missing. A tracked, live bot is left alone. A tracked but exited bot has its old record
        /// cleaned up through PlugProcess.Stop (pid file, temporary config, process handle) and is
        /// started again with the freshly loaded config. If the new start throws, the exception
        /// propagates and the old record is already gone.
        /// </summary>
        void IDevopsMergebotService.StartMergebot(string name)
        {
            MergebotConfig config = FindMergebotConfig.Find(
                name, MergebotConfigStorage.LoadAllMergebots(mDevopsPath));

            if (config == null)
                throw new Exception(string.Format(
                    "The mergebot {0} cannot be started because its configuration cannot be found.",
                    name));

            PlugDefinition definition = FindMergebotDefinition.Find(
                config.Type, MergebotDefinitionStorage.LoadAllMergebots(mDevopsPath));

            if (definition == null)
                throw new Exception(string.Format(
                    "The mergebot {0} cannot be started because its definition ({1}) cannot be found.",
                    name, config.Type));

            lock (mSyncLock)
            {
                // After Stop the list is gone, so there is nowhere to record a new process.
                if (mRunningMergebots == null)
                    return;

                PlugProcess.Info instance = FindMergebotProcess(name, mRunningMergebots);

                if (instance == null)
                {
                    mRunningMergebots.Add(StartMergebotProcess(
                        config, definition, mDevopsPath, mWebSocketServer, mApiServer));
                    return;
                }

                if (!instance.Process.HasExited)
                    return;

                mRunningMergebots.Remove(instance);
                PlugProcess.Stop(mDevopsPath, instance);
                mRunningMergebots.Add(StartMergebotProcess(
                    config, definition, mDevopsPath, mWebSocketServer, mApiServer));
            }
        }

        /// <summary>
        /// The record is removed before PlugProcess.Stop runs, so the bot is no longer tracked even
        /// if Stop throws. An unknown name is ignored.
        /// </summary>
        void IDevopsMergebotService.StopMergebot(string name)
        {
            PlugProcess.Info instance = null;

            lock (mSyncLock)
            {
                if (mRunningMergebots == null)
                    return;

                instance = FindMergebotProcess(name, mRunningMergebots);
                if (instance == null)
                    return;

                mRunningMergebots.Remove(instance);
                PlugProcess.Stop(mDevopsPath, instance);
            }
        }

        /// <summary>
        /// Acts only on a tracked bot whose process has exited. It first tries PlugProcess.Restart,
        /// which refuses after too many quick restarts. When that returns false, the record is
        /// dropped and cleaned up (Stop copes with the null Process that Restart leaves), so later
        /// calls for this name do nothing until StartMergebot runs.
        /// </summary>
        void IDevopsMergebotService.EnsureMergebotIsStillRunning(string name)
        {
            lock (mSyncLock)
            {
                if (mRunningMergebots == null)
                    return;

                PlugProcess.Info instance = FindMergebotProcess(name, mRunningMergebots);
                if (instance == null)
                    return;

                if (!instance.Process.HasExited)
                    return;

                if (PlugProcess.Restart(instance, mDevopsPath))
                    return;

                mRunningMergebots.Remove(instance);
                PlugProcess.Stop(mDevopsPath, instance);
            }
        }

        /// <summary>
        /// A bot that has exited but is still tracked is left out. After Stop an empty list is
        /// returned.
        /// </summary>
        List<string> IDevopsMergebotService.GetRunningMergebots()
        {
            lock (mSyncLock)
            {
                if (mRunningMergebots == null)
                    return new List<string>(0);

                List<string> result = new List<string>(mRunningMergebots.Count);

                foreach (PlugProcess.Info process in mRunningMergebots)
                {
                    if (!process.Process.HasExited)
                        result.Add(process.Name);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns the first record whose name matches ignoring case, or null. Callers hold
        /// mSyncLock because the list is shared.
        /// </summary>
        static PlugProcess.Info FindMergebotProcess(
            string name,
            List<PlugProcess.Info> mergebots)
        {
            foreach (PlugProcess.Info bot in mergebots)
            {
                if (bot.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return bot;
            }
            return null;
        }

        static void TryStopMergebots(List<PlugProcess.Info> mergebotsToStop, string devopsPath)
        {
            foreach (PlugProcess.Info bot in mergebotsToStop)
            {
                try
                {
                    PlugProcess.Stop(devopsPath, bot);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "The mergebot '{0}' cannot be stopped. Error: {1}",
                        bot.Name,
                        ex.Message);
                    mLog.Debug(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Definitions are loaded once for the whole loop. Configs with Start off or no matching
        /// definition are skipped, and a bot whose start throws is logged and left out, so the
        /// result holds only launched processes.
        /// </summary>
        static List<PlugProcess.Info> TryStartMergebots(
            string devopsPath, string webServer, string apiServer)
        {
            List<MergebotConfig> configs = MergebotConfigStorage.LoadAllMergebots(devopsPath);
            if (configs.Count == 0)
            {
                mLog.Debug("There are no mergebots to start.");
                return new List<PlugProcess.Info>(0);
            }

            List<PlugDefinition> definitions = MergebotDefinitionStorage.LoadAllMergebots(devopsPath);
            List<PlugProcess.Info> result = new List<PlugProcess.Info>(configs.Count);

            foreach (MergebotConfig config in configs)
            {
                if (!config.Start)
                    continue;

                PlugDefinition definition = FindMergebotDefinition.Find(
                    config.Type, definitions);
                if (definition == null)
                {
                    mLog.ErrorFormat(
                        "The mergebot {0} cannot be started because it's not available", config.Name);
                    continue;
                }

                try
                {
                    result.Add(StartMergebotProcess(
                        config, definition, devopsPath, webServer, apiServer));

                    mLog.DebugFormat("Mergebot '{0}' started", config.Name);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "The mergebot '{0}' cannot be started. Error: {1}", config.Name, ex.Message);
                    mLog.Debug(ex.StackTrace);
                }
            }

            return result;
        }

        /// <summary>
        /// The config's Configuration text is passed to PlugProcess.Start, which writes it to a
        /// temporary file and adds it as --config.
        /// </summary>
        static PlugProcess.Info StartMergebotProcess(
            MergebotConfig config,
            PlugDefinition definition,
            string devopsPath,
            string webSocketServer,
            string apiServer)
        {
            return PlugProcess.Start(
                devopsPath, config.Name,
                MergebotProcessCommand.GetFileName(devopsPath, definition.Command),
                MergebotProcessCommand.GetArguments(
                    devopsPath, definition.Command, config.Name, config.ApiKey, webSocketServer, apiServer),
                config.Configuration);
        }

        MergebotService(
            string devopsPath,
            string webSocketServer,
            string apiServer)
        {
            mDevopsPath = devopsPath;
            mWebSocketServer = webSocketServer;
            mApiServer = apiServer;
        }

        /// <summary>
        /// Null once Stop has run.
        /// </summary>
        List<PlugProcess.Info> mRunningMergebots;

        readonly object mSyncLock = new object();
        readonly string mDevopsPath;
        readonly string mWebSocketServer;
        readonly string mApiServer;

        private static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
