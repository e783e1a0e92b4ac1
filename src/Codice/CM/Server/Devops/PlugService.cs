/*
 * Starts, stops and monitors external plug processes described by configuration and definition
 * files under a devops path. Init builds the service and launches every plug whose configuration
 * asks to start. The interface methods then start, stop, restart or list single plugs by name. All
 * of them share mRunningPlugs under mSyncLock, and a null list marks a stopped service, after
 * which these methods no longer start, stop or restart any plug.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    internal class PlugService : IDevopsPlugService
    {
        /// <summary>
        /// Guards every read and write of mRunningPlugs.
        /// </summary>
        private object mSyncLock = new object();
        /// <summary>
        /// Null until Init assigns it and again after Stop; null means the service no longer
        /// manages plugs.
        /// </summary>
        private List<PlugProcess.Info> mRunningPlugs;
        private readonly string mDevopsPath;
        private readonly string mWebSocketServer;

        /// <summary>
        /// Private, so instances are created only through Init.
        /// </summary>
        private PlugService(string devopsPath, string webSocketServer)
        {
            mDevopsPath = devopsPath;
            mWebSocketServer = webSocketServer;
        }

        internal static PlugService Init(
            string devopsPath, string webSocketServer)
        {
            PlugService result = new PlugService(
                devopsPath, webSocketServer);

            // Start failures are logged per plug inside TryStartPlugs, so Init returns a service
            // even when no plug could be started.
            result.mRunningPlugs = TryStartPlugs(
                devopsPath, webSocketServer);

            return result;
        }

        internal void Stop()
        {
            List<PlugProcess.Info> plugsToStop;

            lock (mSyncLock)
            {
                if (mRunningPlugs == null)
                    return;

                // The list is detached under the lock and stopped outside it, so other calls see
                // the service as stopped at once and a second Stop returns immediately.
                plugsToStop = mRunningPlugs;
                mRunningPlugs = null;
            }

            TryStopPlugs(plugsToStop, mDevopsPath);
        }

        void IDevopsPlugService.StartPlug(string plugName)
        {
            // Configuration and definition are loaded from disk before the lock is taken; a
            // missing one throws to the caller.
            PlugConfig config = FindPlugConfig.Find(
                plugName, PlugConfigStorage.LoadAllPlugs(mDevopsPath));

            if (config == null)
            {
                throw new Exception(string.Format(
                    "The plug {0} cannot be started because its configuration cannot be found.",
                    plugName));
            }

            PlugDefinition definition = FindPlugDefinition.Find(
                config.Plug, PlugDefinitionStorage.LoadAllPlugs(mDevopsPath));

            if (definition == null)
            {
                throw new Exception(string.Format(
                    "The plug {0} cannot be started because its definition ({1}) cannot be found.",
                    plugName, config.Plug));
            }

            lock (mSyncLock)
            {
                // Once the service is stopped, a start request is ignored even though the plug's
                // files were found.
                if (mRunningPlugs == null)
                    return;

                PlugProcess.Info info = FindPlugProcess(
                    plugName, mRunningPlugs);

                // An untracked plug is started and added; if StartPlugProcess throws, the
                // exception reaches the caller and nothing is added.
                if (info == null)
                {
                    mRunningPlugs.Add(StartPlugProcess(
                        config, definition, mDevopsPath, mWebSocketServer));

                    return;
                }

                // A plug whose process is still alive is left as it is.
                if (!info.Process.HasExited)
                    return;

                // the plug is running but it has been closed
                // when calling StartPlug we are trying to start it without
                // the 10 retries of EnsurePlugIsStillRunning, so stop it
                // and start it again
                mRunningPlugs.Remove(info);
                // If the start below throws, the plug has already been removed from the list and
                // stays untracked.
                PlugProcess.Stop(mDevopsPath, info);

                mRunningPlugs.Add(StartPlugProcess(
                    config, definition, mDevopsPath, mWebSocketServer));
            }
        }

        void IDevopsPlugService.StopPlug(string plugName)
        {
            PlugProcess.Info pluginInfo = null;
            lock (mSyncLock)
            {
                if (mRunningPlugs == null)
                    return;

                pluginInfo = FindPlugProcess(plugName, mRunningPlugs);

                if (pluginInfo == null)
                    return;

                mRunningPlugs.Remove(pluginInfo);
                // The process is stopped while the lock is held, so other plug calls wait until it
                // finishes; an exception from PlugProcess.Stop reaches the caller after the plug
                // was removed from the list.
                PlugProcess.Stop(mDevopsPath, pluginInfo);
            }
        }

        void IDevopsPlugService.EnsurePlugIsStillRunnig(string plugName)
        {
            lock (mSyncLock)
            {
                // if the service are not intatiated then ignore this call
                if (mRunningPlugs == null)
                    return;

                PlugProcess.Info ciProcessInfo = FindPlugProcess(
                    plugName, mRunningPlugs);

                if (ciProcessInfo == null)
                    return;

                if (!ciProcessInfo.Process.HasExited)
                    return;

                // A true result keeps the existing entry; false leads to removal and stop below,
                // so each call makes one restart attempt for an exited process.
                if (PlugProcess.Restart(ciProcessInfo, mDevopsPath))
                    return;

                //could not resstart, stop it.
                mRunningPlugs.Remove(ciProcessInfo);
                PlugProcess.Stop(mDevopsPath, ciProcessInfo);
            }
        }

        /// <summary>
        /// Returns the names of tracked plugs whose process has not exited. Exited ones stay
        /// tracked but are left out, and a stopped service gives an empty list.
        /// </summary>
        List<string> IDevopsPlugService.GetRunningPlugs()
        {
            lock (mSyncLock)
            {
                if (mRunningPlugs == null)
                    return new List<string>(0);

                List<string> runningPlugs = new List<string>(mRunningPlugs.Count);

                foreach (PlugProcess.Info info in mRunningPlugs)
                {
                    if (info.Process.HasExited)
                        continue;

                    runningPlugs.Add(info.Name);
                }

                return runningPlugs;
            }
        }

        static PlugProcess.Info FindPlugProcess(
            string plugName, List<PlugProcess.Info> plugs)
        {
            // Returns the first plug whose name matches ignoring case, or null.
            foreach (PlugProcess.Info info in plugs)
            {
                if (info.Name.Equals(plugName,
                            StringComparison.InvariantCultureIgnoreCase))
                    return info;
            }

            return null;
        }

        /// <summary>
        /// Stops each plug in turn, logging a failure and moving on so one failing plug does not
        /// keep the others running.
        /// </summary>
        static void TryStopPlugs(
            List<PlugProcess.Info> plugsToStop,
            string devopsPath)
        {
            foreach(PlugProcess.Info info in plugsToStop)
            {
                try
                {
                    PlugProcess.Stop(devopsPath, info);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "The plug '{0}' cannot be stopped. Error: {1}",
                        info.Name,
                        ex.Message);

                    mLog.Debug(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns only the plugs that started. Configurations with Start false are skipped
        /// silently, while those without a matching definition or whose launch throws are logged
        /// and skipped. Definitions are loaded only when at least one configuration exists.
        /// </summary>
        static List<PlugProcess.Info> TryStartPlugs(
            string devopsPath, string webServer)
        {
            List<PlugConfig> plugs = PlugConfigStorage.LoadAllPlugs(devopsPath);

            if (plugs.Count == 0)
            {
                mLog.Debug("There are no plugs to start.");
                return new List<PlugProcess.Info>(0);
            }

            List<PlugDefinition> plugDefinitions =
                PlugDefinitionStorage.LoadAllPlugs(devopsPath);

            List<PlugProcess.Info> plugsStarted =
                new List<PlugProcess.Info>(plugs.Count);

            foreach (PlugConfig config in plugs)
            {
                if (!config.Start)
                    continue;

                PlugDefinition definition =
                    FindPlugDefinition.Find(config.Plug, plugDefinitions);

                if (definition == null)
                {
                    mLog.ErrorFormat(
                        "The plug {0} cannot be started because it's not available",
                        config.Name);

                    continue;
                }

                try
                {
                    plugsStarted.Add(StartPlugProcess(
                        config, definition, devopsPath, webServer));

                    mLog.DebugFormat("Plug '{0}' started", config.Name);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "The plug '{0}' cannot be started. Error: {1}",
                        config.Name,
                        ex.Message);

                    mLog.Debug(ex.StackTrace);
                }
            }

            return plugsStarted;
        }

        /// <summary>
        /// Builds the executable name and arguments from the definition's command, passing the plug
        /// name, API key and web socket server, and hands the plug's own configuration to
        /// PlugProcess.Start.
        /// </summary>
        static PlugProcess.Info StartPlugProcess(
            PlugConfig config,
            PlugDefinition definition,
            string devopsPath,
            string webSocketServer)
        {
            return PlugProcess.Start(
                devopsPath,
                config.Name,
                PlugProcessCommand.GetFileName(
                    devopsPath, definition.Command),
                PlugProcessCommand.GetArguments(
                    devopsPath, definition.Command,
                    config.Name, config.ApiKey, webSocketServer),
                config.Configuration);
        }

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
