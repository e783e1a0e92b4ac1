/*
 * Starts and shuts down the server process. SystemRunner.Init loads components into the
 * ServiceGarage and initializes services, either inline or on a thread-pool thread. It then builds
 * the protocol stub list from the garage's handlers and opens listening sockets: one loopback
 * endpoint for local-only editions, or the endpoints read from the remoting and network
 * configuration for other editions. After that it starts the side services that configuration asks
 * for: command readers, LDAP token checks, APM tracking, event sending, web sockets with DevOps
 * services, discovery and the Git server. A nested ConfigReloader, polled by the
 * ActivityScheduler, checks watched files by write time and calls back into SystemRunner to
 * rebuild endpoints, reload settings, reconfigure the datalayer or reload the license. CleanUp
 * stops these pieces in a fixed order, with the network stopped before the garage shuts down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;

using PlasticPipe;
using PlasticPipe.Certificates;
using PlasticPipe.Client;
using PlasticPipe.PlasticProtocol.Server;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.Remoting;
using PlasticPipe.Server;

using Codice.GitRepo;
using Codice.GitRepo.Config;

using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

using CodiceApp.EventTracking;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Api;
using Codice.CM.Server.Apm;
using Codice.CM.Server.Cloud;
using static Codice.CM.Server.Configuration.NetworkConfiguration;
using Codice.CM.Server.Datadog;
using Codice.CM.Server.Devops;
using Codice.CM.Server.Lock;
using Codice.CM.Server.Locator;
using Codice.CM.Server.MergeRules;
using Codice.CM.Server.Shell;
using Codice.CM.Server.WatchDog;
using Codice.CM.Server.WebSockets;

namespace Codice.CM.Server
{
    /// <summary>
    /// Holds the socket servers, stub list and helper services that Init creates, so that CleanUp
    /// and the reload callbacks can reach them. The instance is handed to ConfigReloader as the
    /// target of its callbacks.
    /// </summary>
    public class SystemRunner : ISystemRunner
    {
        /// <summary>
        /// Init subtracts this from Environment.TickCount to report the startup time, so it has to
        /// hold an earlier TickCount reading. If it is left at 0, the message shows the raw tick
        /// count instead of an elapsed time.
        /// </summary>
        public static int InitTime;

        /// <summary>
        /// Only stores the edition flags and the three control callbacks; nothing starts until
        /// Init. The LDAP control is used from Init and on server.conf reloads. The datalayer and
        /// license controls are used only from ConfigReloader when storage or license files change.
        /// </summary>
        public SystemRunner(
            LoaderConfig config,
            bool bIsCloudEditionLocalServer,
            bool bIsALocalOnlyServerEdition,
            bool bIsTubeLicensed,
            bool bIsApmTrackingEnabled,
            ILdapAuthPerCallControl ldapAuthPerCallControl,
            IDatalayerControl datalayerControl,
            ILicenseControl licenseControl)
        {
            mConfig = config;
            mbIsCloudEditionLocalServer = bIsCloudEditionLocalServer;
            mbIsALocalOnlyServerEdition = bIsALocalOnlyServerEdition;
            mbIsTubeLicensed = bIsTubeLicensed;
            mbIsApmTrackingEnabled = bIsApmTrackingEnabled;
            mLdapAuthPerCallControl = ldapAuthPerCallControl;
            mDatalayerControl = datalayerControl;
            mLicenseControl = licenseControl;
        }

        /// <summary>
        /// Builds the dispatch table for the socket servers by looking up each handler in the
        /// garage by name, so the garage must have registered its services before this runs.
        /// Thirteen handlers are always registered, and ForwardHandler is added only on
        /// multi-instance servers.
        /// </summary>
        public static StubList InitStubList(ServiceGarage garage)
        {
            mLog.Debug("Starting network server");

            StubList stubList = new StubList();

            stubList.RegisterHandler("RepositoryHandler",
                garage.FindExternalService("RepositoryHandler"));
            stubList.RegisterHandler("BranchHandler",
                garage.FindExternalService("BranchHandler"));
            stubList.RegisterHandler("MarkerHandler",
                garage.FindExternalService("MarkerHandler"));
            stubList.RegisterHandler("TriggerHandler",
                garage.FindExternalService("TriggerHandler"));
            stubList.RegisterHandler("LinkHandler",
                garage.FindExternalService("LinkHandler"));
            stubList.RegisterHandler("AttributeHandler",
                garage.FindExternalService("AttributeHandler"));
            stubList.RegisterHandler("LockHandler",
                garage.FindExternalService("LockHandler"));
            stubList.RegisterHandler("ReviewHandler",
                garage.FindExternalService("ReviewHandler"));
            stubList.RegisterHandler("InfoHandler",
                garage.FindExternalService("InfoHandler"));
            stubList.RegisterHandler("ItemHandler",
                garage.FindExternalService("ItemHandler"));
            stubList.RegisterHandler("SecurityHandler",
                garage.FindExternalService("SecurityHandler"));
            stubList.RegisterHandler("CacheHandler",
                garage.FindExternalService("CacheHandler"));
            stubList.RegisterHandler("ReplicationHandler",
                garage.FindExternalService("ReplicationHandler"));

            if (ServerConf.Get().IsMultiInstanceServer())
                stubList.RegisterHandler("ForwardHandler",
                    garage.FindExternalService("ForwardHandler"));

            return stubList;
        }

        public static void SetToRemotingRegisteredChannels(
            PlasticPipe.PlasticProtocol.Server.ServerBasedOnTcpSocket socketServer,
            PlasticPipe.Remoting.BuildPlasticUrl buildPlasticUrl)
        {
            // Obsolete method
        }

        /// <summary>
        /// Order matters here. Components are loaded, set and registered in the garage before
        /// services initialize, and InitStubList runs after RegisterServices so the handler lookups
        /// can resolve. With bInitInSeparateThread, service initialization and the scheduler start
        /// run on a thread-pool thread at the same time as the socket setup below.
        /// </summary>
        public void Init(
            bool bInitInSeparateThread,
            Action stopMainLoop,
            ProcessChannel watchdogChannel)
        {
            // Applies the configured temp path before any component is loaded.
            TempPath.SetTempPathSetting(ServerConf.Get().GetTmpPath);

            // Multi-instance servers swap in per-instance repository lock storage and server id.
            // They also register MultiIntanceRunningOperation.Cleaner with the scheduler at period
            // 3600000.
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                TransactionManager.Get().SetRepositoryLockCacheBuilder(
                    new MultiInstanceRepositoryLockStorageBuilder(
                        Organizations.GetIfConfigured()));
                ServerId.SetProvider(new MultiInstanceServerId());
                ActivityScheduler.Get().RegisterActivity(
                    new MultiIntanceRunningOperation.Cleaner(),
                    3600000,
                    "Clean multi instance operations");
            }

            ClientConnectionPool.StartConnectionCollector();

            LoaderConfig config = mConfig;

            ServiceGarage serviceGarage = ServiceGarage.Get();

            ComponentLoader componentLoader = new ComponentLoader();

            // Load fills componentLoader.Components from the loader config. The same component
            // list is handed to the garage twice below, first to set it and then to register
            // services from it.
            componentLoader.Load(config);

            mLog.Debug("Components loaded");

            // Initialize ServerSettings before anything else.  On active deployments,
            // all the loading operations depend on the caching that server settings provides.
            ServerSettings.Get().Init();
            mLog.Debug("ServerSettings initialized");

            serviceGarage.SetServiceGarage(componentLoader.Components);
            serviceGarage.RegisterServices(config, componentLoader.Components);

            // Organizations.GetIfConfigured may return null. Both initializers receive that value
            // as it is, and the Cloud2 usage monitor further down is built only when it is
            // non-null.
            Organizations organizations = Organizations.GetIfConfigured();
            StoreMergeRulesService.Initialize(organizations);
            OrganizationChecker.Initialize(organizations);

            // In both paths ActivityScheduler.Start runs only after InitServices. In the threaded
            // path, activities registered during Init, such as the config reloader, begin firing
            // only once that thread has initialized the services.
            if (bInitInSeparateThread)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(
                    InitServicesThread), serviceGarage);
            }
            else
            {
                serviceGarage.InitServices();
                ActivityScheduler.Get().Start();
            }

            // LDAP per-call token checks are set up only in Cloud1 or LDAP working mode, and only
            // with a non-empty private key. The security handler receives the control afterwards
            // in every mode, and a later server.conf reload calls the control's Init again.
            if (ServerConf.Get().IsCloud1() ||
                ServerConf.Get().GetSEIDWorkingMode() == SEIDWorkingMode.LDAPWorkingMode)
            {
                string ldapTokenPrivateKey = ServerConf.Get().GetLdapTokenPrivateKey();

                if (string.IsNullOrEmpty(ldapTokenPrivateKey))
                {
                    mLog.InfoFormat("Can't activate token security for LDAP because the token private key is not defined");
                }
                else
                {
                    mLdapAuthPerCallControl.Init(
                        ldapTokenPrivateKey, ServerConf.Get().GetLdapTokenExpiration());
                }
            }

            ((ISecurityHandlerService)serviceGarage.FindService(
                "SecurityHandler")).SetLdapAuthPerCall(mLdapAuthPerCallControl);

            // Every call's transferred byte counts go to TransferredBytesUsageLogger, which books
            // them into ServerPartialUsage.
            CallLog.RegisterTransferredBytesLogger(
                new TransferredBytesUsageLogger());

            // When EnableLeaveConnectionsOpen is set, the client connection collector is never
            // started; CleanUp still calls StopCollector either way.
            if (ServerConf.Get().EnableLeaveConnectionsOpen())
                mLog.InfoFormat("Connection collector is not enabled. Connections will not be closed");
            else
                ConnectionFromClientList.StartCollector();

            // Kept in a field because ReloadNetworkConf reuses the same stub list to start
            // endpoints added later.
            mStubList = InitStubList(serviceGarage);

            // Kept for ReloadRemotingConf, which passes it on after the network has been rebuilt.
            mBuildPlasticUrl = new BuildPlasticUrl(ServiceLocator.GetBuildPlasticServer());

            // Local-only editions listen on one plain TCP socket bound to loopback port 8084,
            // recorded with security None. In this branch InitPortsWithoutRemoting is not called,
            // and neither the network.conf watcher nor the watchdog readers are started.
            if (mbIsALocalOnlyServerEdition)
            {
                RemotingClient.Init();

                IPlasticProtocolServer plasticProtocolServer = ServerBasedOnTcpSocket.Create(
                    mStubList, FlexibleBufferPool.Shared, 8084,
                    new SocketSettings(), true, System.Net.IPAddress.Loopback, false);

                plasticProtocolServer.Start();

                mRunningSocketBasedServers.Add(new RunningSocketBasedServer(
                    new EndPoint
                    {
                        Type = EndPoint.TransportType.Tcp,
                        Port = 8084,
                        BindTo = System.Net.IPAddress.Loopback.ToString(),
                        Security = EndPoint.SecurityType.None
                    },
                    plasticProtocolServer));

                mLog.Info("Server listening locally only");

                // With a Tube license, remoting services are published even in local-only mode.
                if (mbIsTubeLicensed)
                {
                    RemotingServerControl.PublishRemotingServices(serviceGarage.GetRemotingServicesByName());
                    mLog.Debug("Services published in remoting for the Tube Server only");
                }
            }
            else
            {
                // Other editions build their endpoints from the remoting and network config files
                // and the configured ports. The returned list replaces the empty field list, and
                // that same list instance is given to the network.conf watcher, so in-place edits
                // made by ReloadNetworkConf are visible to it.
                mRunningSocketBasedServers = StartPlasticProtocolServer.Start(
                    mStubList,
                    ServerConf.Get().RemotingConfigFile,
                    ServerConf.Get().NetworkConfigFile,
                    ServerConf.Get().Port,
                    ServerConf.Get().SslPort);

                // Stores the first plain and first SSL port in ServerConf; see
                // InitPortsWithoutRemoting.
                InitPortsWithoutRemoting(mRunningSocketBasedServers);

                mConfigReloader.WatchNetworkConf(
                    ServerConf.Get().NetworkConfigFile, mRunningSocketBasedServers, this);

                // Watchdog command reading and problem alerts start only in this branch; CleanUp
                // stops them unconditionally.
                mReadWatchDogCommands.Start(stopMainLoop, watchdogChannel);
                mAlertWatchDogAboutProblems.Start(watchdogChannel);

                // Forwarding is set up against the main port number. ReloadRemotingConf and
                // ReloadNetworkConf repeat this after they change endpoints.
                if (ServerConf.Get().IsMultiInstanceServer())
                {
                    ServiceGarage.Get().InitMultiInstanceForwarding(
                        ServerConf.Get().Port.Number);
                }
            }

            // Shell commands are read in every edition, on a channel identified by this process's
            // id.
            mReadShellCommands.Start(
                new ShellChannel.ChannelId(Process.GetCurrentProcess().Id.ToString()),
                mRunningSocketBasedServers, stopMainLoop);

            // Applies worker-thread settings from server.conf once the sockets exist;
            // ConfigReloader calls this again after a remoting.conf reload.
            ReplaceOldRemotingConfParamsWithServerConf();

            // The server.conf watcher gets a clone of the current settings as its baseline. Later
            // comparisons are therefore made against the values in effect at startup, not against
            // the live configuration.
            mConfigReloader.WatchServerConf(
                ConfigFiles.DefaultServerConfigFile, ServerConf.Get().CloneServerConfig());

            mConfigReloader.WatchStorageConf(
                ServerConf.Get().GetDbConfFilePath(), ServerConf.Get().GetFsConfFilePath());

            mConfigReloader.WatchLicenseFile(
                Path.Combine(ServerPath.Get(), LicenseHelper.LICENSE_FILE),
                Path.Combine(ServerPath.Get(), LicenseHelper.LICENSE_TOKEN_FILE));

            // On Cloud1 the reloader is configured but never scheduled, so none of the watched
            // files are reloaded there. Elsewhere it is registered with period 2000.
            if (!ServerConf.Get().IsCloud1())
            {
                ActivityScheduler.Get().RegisterActivity(
                    mConfigReloader,
                    2000,
                    "Reload config files");
            }

            // The usage monitor exists only on Cloud2 with organizations configured, and CleanUp
            // flushes it only when it was built.
            if (ServerConf.Get().IsCloud2() && organizations != null)
                mOrganizationUsageMonitor = OrganizationUsageMonitor.Build(
                    organizations, organizations, 300000);

            if (mbIsTubeLicensed)
            {
                if (mRunningSocketBasedServers.Count > 0)
                {
                }
            }
            else
            {
                LogManager.GetLogger("Tube").Warn("No license for Tube, won't initialize.");
            }

            if (ServerConf.Get().GetEnableDatadogApm())
                DatadogApm.Enable();

            // The flag alone is not enough; StartApmTracking also needs an API key and a server
            // name. mApmScheduler is a field so CleanUp can stop it whether or not it started.
            if (mbIsApmTrackingEnabled)
                StartApmTracking(mApmScheduler);

            // Keeps the scheduler returned by EventTracking.Configure; CleanUp checks it for null
            // before calling End.
            mEventSenderScheduler = Codice.CM.Server
                .EventTracking.Configure(
                    ServerConf.Get().IsCloud1(),
                    mbIsCloudEditionLocalServer,
                    ServerConf.Get().GetTmpPath());

            // Reads the executing assembly's title for the startup message below.
            AssemblyTitleAttribute attribute = (AssemblyTitleAttribute)
                Attribute.GetCustomAttribute(
                    Assembly.GetExecutingAssembly(),
                    typeof(AssemblyTitleAttribute));

            // DevOps services depend on the web socket service. When StartWebSocketService fails
            // it returns null, and neither the plug nor the mergebot service starts.
            // LostRunningClients.Stop runs on the DevOps storage path before the new services
            // start there. Both services get the web socket URL and are then attached back to the
            // web socket service.
            if (ServerConf.Get().EnableDevOps())
            {
                mWebSocketService = StartWebSocketService();

                if (mWebSocketService != null)
                {
                    string devopsPath = DevopsStoragePath.Get();
                    LostRunningClients.Stop(devopsPath);

                    string webSocketServerUrl = mWebSocketService.GetWebSocketUrl();

                    mDevopsPlugService = StartDevopsPlugService(devopsPath, webSocketServerUrl);
                    mWebSocketService.SetDevopsPlugService(mDevopsPlugService);

                    mDevopsMergebotService = StarDevopsMergebotService(devopsPath, webSocketServerUrl);
                    mWebSocketService.SetDevopsMergebotService(mDevopsMergebotService);
                }
            }

            // The message is built before discovery and the Git server start, so the reported time
            // excludes them. Example: InitTime 1000 and a current TickCount of 4500 give 3500 ms.
            string msg = string.Format(
                "{0} daemon up. {1} {2} ms startup time",
                attribute.Title,
                Assembly.GetExecutingAssembly().GetName().Version,
                Environment.TickCount - InitTime);

            // Local-only editions never start discovery; other editions start it only when the
            // setting enables it.
            if (!mbIsALocalOnlyServerEdition)
                StartDiscoveryService();

            // Needs both switches described at IsGitServerEnabled; the merged start ports are
            // applied inside InitGitServer.
            if (IsGitServerEnabled())
                InitGitServer(mGitServerStartConfig);

            mLog.Info(msg);

            Console.WriteLine(msg);
        }

        internal static GitServerStartConfig GetGitServerStartConfig()
        {
            return mGitServerStartConfig;
        }

        /// <summary>
        /// True only when EnableGitServerFeature has set the static flag and the Git server
        /// configuration also enables the feature.
        /// </summary>
        internal static bool IsGitServerEnabled()
        {
            return mGitServerStartConfig.IsEnabled && Codice.GitRepo.Config.GitServerConf.IsEnabled();
        }

        /// <summary>
        /// Creates a new AutoDiscoveryService on each start. Because StopDiscoveryService drops the
        /// reference, start and stop can alternate as server.conf toggles the setting.
        /// </summary>
        internal void StartDiscoveryService()
        {
            if (!ServerConf.Get().EnableDiscoveryService())
                return;

            mAutoDiscoveryService = new AutoDiscoveryService(CmCallContext.GetCommonTypesVersion());
            mAutoDiscoveryService.Start();
        }

        /// <summary>
        /// Returns without logging when discovery was not running.
        /// </summary>
        internal void StopDiscoveryService()
        {
            int t0 = Environment.TickCount;

            if (mAutoDiscoveryService == null)
                return;

            mAutoDiscoveryService.Stop();
            mAutoDiscoveryService = null;

            mLog.DebugFormat(
                "Discovery service stopped in {0} ms", Environment.TickCount - t0);
        }

        /// <summary>
        /// Any exception during setup, including from the trigger or REST API wiring, is logged and
        /// turned into null, so the server keeps running without web sockets. The garage's trigger
        /// and REST services are wired to the new service only after its Init succeeded.
        /// </summary>
        internal PlasticWebSocketService StartWebSocketService()
        {
            try
            {
                PlasticWebSocketService plasticWebSocketService =
                    PlasticWebSocketService.Init(
                        ServerConf.Get().GetWebSocketServerPort(),
                        ServerConf.Get().GetWebSocketServerCertificatePath(),
                        ServerConf.Get().GetWebSocketServerCertificatePassword());

                ServiceGarage.Get().InitWebSocketTriggerService(plasticWebSocketService);

                ServiceGarage.Get().InitWebSocketRestAPIService(plasticWebSocketService);

                return plasticWebSocketService;
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat("Failed to initialize web socket service: {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Registers the plug service in the garage after initializing it. Unlike
        /// StartWebSocketService, exceptions here are not caught and propagate to Init.
        /// </summary>
        PlugService StartDevopsPlugService(string devopsPath, string webSocketServer)
        {
            PlugService plugService = PlugService.Init(devopsPath, webSocketServer);
            ServiceGarage.Get().InitDevopsPlugService(plugService);
            return plugService;
        }

        MergebotService StarDevopsMergebotService(string devopsPath, string webSocketServer)
        {
            MergebotService mergebotService = MergebotService.Init(
                devopsPath, webSocketServer,
                "http://localhost:" + ServerConf.Get().GetWebAdminToolPort().ToString());

            ServiceGarage.Get().InitDevopsMergebotService(mergebotService);
            return mergebotService;
        }

        /// <summary>
        /// This method and the two below are the entry points ConfigReloader uses to reach the
        /// controls passed to the constructor.
        /// </summary>
        internal void InitLdapAuthPerCall(string token, System.TimeSpan expiration)
        {
            mLdapAuthPerCallControl.Init(token, expiration);
        }

        internal void ReconfigureDatalayer()
        {
            mDatalayerControl.Reconfigure();
        }

        internal void ReloadLicense()
        {
            mLicenseControl.ReloadLicense();
        }

        /// <summary>
        /// Overrides only ports that were set to a positive value at start, so the -1 defaults
        /// leave the configuration's ports alone. Example: TcpPort 7000 and HttpPort -1 change
        /// TcpPort to 7000 and keep the configured HttpPort. The object is changed in place and
        /// returned, and a null configuration yields null.
        /// </summary>
        internal static GitServerConfData MergeGitServerStartConfig(
            GitServerConfData gitServerConfData, GitServerStartConfig startConfig)
        {
            if (gitServerConfData == null)
                return null;

            if (startConfig.TcpPort > 0)
                gitServerConfData.TcpPort = startConfig.TcpPort;
            if (startConfig.HttpPort > 0)
                gitServerConfData.HttpPort = startConfig.HttpPort;

            return gitServerConfData;
        }

        /// <summary>
        /// Has to run before Init, because Init checks the flag once to decide whether to start the
        /// Git server. Port values of 0 or less are stored but ignored when merged.
        /// </summary>
        public static void EnableGitServerFeature(int tcpPort, int httpPort)
        {
            mGitServerStartConfig.IsEnabled = true;
            mGitServerStartConfig.TcpPort = tcpPort;
            mGitServerStartConfig.HttpPort = httpPort;
        }

        /// <summary>
        /// Process-wide start settings, in which -1 means no port override.
        /// </summary>
        internal class GitServerStartConfig
        {
            internal bool IsEnabled = false;
            internal int TcpPort = -1;
            internal int HttpPort = -1;
        }

        /// <summary>
        /// Static, so the settings are shared by every SystemRunner and survive until the process
        /// ends.
        /// </summary>
        static GitServerStartConfig mGitServerStartConfig = new GitServerStartConfig();

        /// <summary>
        /// Hands the garage's external handlers to the Git layer and merges the start-time port
        /// overrides into the Git configuration. It then initializes the server against the local
        /// main port with the everybody SEID, and opens the TCP and HTTP listeners that the
        /// configuration enables. The as casts turn a handler of another type into null rather than
        /// throwing.
        /// </summary>
        private void InitGitServer(GitServerStartConfig gitServerStartConfig)
        {
            ISecurityHandler securityHandler =
                ServiceGarage.Get().FindExternalService("SecurityHandler") as ISecurityHandler;

            Codice.GitRepo.ServiceHandlers.Init(
                ServiceGarage.Get().FindExternalService("RepositoryHandler") as IRepositoryHandler,
                ServiceGarage.Get().FindExternalService("BranchHandler") as IBranchHandler,
                ServiceGarage.Get().FindExternalService("MarkerHandler") as IMarkerHandler,
                ServiceGarage.Get().FindExternalService("ItemHandler") as IItemHandler,
                securityHandler,
                ServiceGarage.Get().FindExternalService("InfoHandler") as IInfoHandler);

            GitServerConfData gitServerConfData = MergeGitServerStartConfig(
                Codice.GitRepo.Config.GitServerConf.GetConfiguration(),
                gitServerStartConfig);

            Codice.GitRepo.Server.Init(
                "localhost" + ":" + ServerConf.Get().Port.Number.ToString(),
                SEIDConsts.EVERYBODY_SEID,
                gitServerConfData.OrganizationName,
                ServerConf.Get().GetSEIDWorkingMode(),
                securityHandler);

            Codice.GitRepo.Server.InitStorageFolder(gitServerConfData.StorageBaseDirectory);

            Codice.GitRepo.Server.InitDiffOptions(gitServerConfData.TxtMatchingMaxSizeInBytes);

            if (gitServerConfData.IsTcpProtocolEnabled())
                Codice.GitRepo.GitTcpServer.Start(gitServerConfData.TcpPort);

            if (gitServerConfData.IsHttpProtocolEnabled())
                Codice.GitRepo.GitHttpServer.Start(gitServerConfData.HttpPort);

            // The xlink translator receives the TCP port when TCP is enabled and the HTTP port
            // otherwise, plus a flag saying which of the two it got.
            Codice.GitRepo.GitServerXlinkTranslator.Initialize(
                ServerConf.Get().GetServerName(),
                ServerConf.Get().Port.Number,
                gitServerConfData.IsTcpProtocolEnabled(),
                gitServerConfData.IsTcpProtocolEnabled() ?
                    gitServerConfData.TcpPort :
                    gitServerConfData.HttpPort);

            // The background mapping runner starts last, after storage and listeners are set up.
            Codice.GitRepo.GitMappingsBackgroundRunner.Start(
                gitServerConfData.MappingInterval,
                gitServerConfData.MappingCsetsLimitBeforeDumping,
                gitServerConfData.BranchesToForceMap);
        }

        /// <summary>
        /// Stops the command readers and the APM scheduler first, then finishes the
        /// ActivityScheduler, so scheduled work such as the config reloader is finished before
        /// sockets close. Next come the web socket and DevOps services, the network, the event
        /// sender and the usage flush, and finally the garage, settings, status, discovery and
        /// caches.
        /// </summary>
        public void CleanUp()
        {
            int t0 = Environment.TickCount;

            mLog.Debug("Going to cleanup");

            mReadWatchDogCommands.Stop();
            mReadShellCommands.Stop();
            mAlertWatchDogAboutProblems.Stop();
            mApmScheduler.Stop();

            ActivityScheduler.Finish();

            if (mWebSocketService != null)
                mWebSocketService.Stop();

            if (mDevopsPlugService != null)
                mDevopsPlugService.Stop();

            if (mDevopsMergebotService != null)
                mDevopsMergebotService.Stop();

            ConnectionFromClientList.StopCollector();

            StopNetwork(
                ServiceGarage.Get().GetRemotingServices(),
                mRunningSocketBasedServers);

            if (mEventSenderScheduler != null)
                mEventSenderScheduler.End();

            if (mOrganizationUsageMonitor != null)
                mOrganizationUsageMonitor.FlushUsage();

            ServiceGarage.Shutdown();
            ServerSettings.Shutdown();
            ServerStatus.Shutdown();

            StopDiscoveryService();

            CacheManager.UnregisterAll();

            mLog.DebugFormat("Cleanup done in {0} ms", Environment.TickCount - t0);

            // Git shutdown depends only on GitServerConf, not on the start flag. It runs after the
            // cleanup time has been logged, so its time is not counted there.
            if (!GitServerConf.IsEnabled())
                return;

            GitHttpServer.Stop();
            GitTcpServer.Stop();
            GitMappingsBackgroundRunner.Stop();
            mLog.Debug("GitServer CleanUp done");
        }

        /// <summary>
        /// Disconnects each remoting service, stops the network layer, unregisters remoting
        /// channels and then stops every socket server in the list. The list itself is not cleared,
        /// so callers keep the same records.
        /// </summary>
        static void StopNetwork(List<MarshalByRefObject> remotingServices, List<RunningSocketBasedServer> runningSocketBasedServers)
        {
            int t0 = Environment.TickCount;

            foreach (MarshalByRefObject service in remotingServices)
                RemotingServerControl.DisconnectService(service);

            PlasticPipe.Server.NetworkControl.StopNetwork();

            RemotingServerControl.UnregisterChannels();

            foreach (RunningSocketBasedServer runningServer in runningSocketBasedServers)
                runningServer.Server.Stop();

            mLog.DebugFormat("Network stopped in {0} ms", Environment.TickCount - t0);
        }

        /// <summary>
        /// Passes an empty socket list, so only the remoting and network layers are stopped.
        /// </summary>
        public static void ShutdownNetworkForTesting(List<MarshalByRefObject> remotingServices)
        {
            StopNetwork(remotingServices, new List<RunningSocketBasedServer>());
        }

        /// <summary>
        /// Rebuilds remoting from new text. The whole network, including every socket server in
        /// mRunningSocketBasedServers, is stopped before remoting is re-initialized and the
        /// services are republished. The first running server is read by index, so the list must
        /// hold at least one entry.
        /// </summary>
        internal void ReloadRemotingConf(string remotingConfText)
        {
            StopNetwork(ServiceGarage.Get().GetRemotingServices(), mRunningSocketBasedServers);

            RemotingServerControl.InitRemotingForRemotingServer(remotingConfText);
            RemotingServerControl.PublishRemotingServices(ServiceGarage.Get().GetRemotingServicesByName());

            SetToRemotingRegisteredChannels(
                mRunningSocketBasedServers[0].Server as ServerBasedOnTcpSocket,
                mBuildPlasticUrl);

            if (ServerConf.Get().IsMultiInstanceServer())
            {
                ServiceGarage.Get().InitMultiInstanceForwarding(
                    ServerConf.Get().Port.Number);
            }
        }

        /// <summary>
        /// Applies a network.conf diff to the live list, matching running servers to endpoints by
        /// port only. For socket-setting and certificate changes the server keeps running, and its
        /// record is replaced with one carrying the new endpoint, so later diffs compare against
        /// updated values. New endpoints start last, then ServerConf ports and multi-instance
        /// forwarding are refreshed.
        /// </summary>
        internal void ReloadNetworkConf(Configuration.NetworkConfiguration.Diff diff)
        {
            foreach (EndPoint endpoint in diff.ToStop())
            {
                RunningSocketBasedServer runningServer = mRunningSocketBasedServers.Find(
                    r => r.EndPoint.Port == endpoint.Port);

                // An endpoint whose port has no running server is skipped.
                if (runningServer != null)
                {
                    runningServer.Server.Stop();
                    mRunningSocketBasedServers.Remove(runningServer);
                }
            }

            foreach (EndPoint endpoint in diff.ToSetSocketSettings())
            {
                RunningSocketBasedServer runningServer = mRunningSocketBasedServers.Find(
                    r => r.EndPoint.Port == endpoint.Port);

                if (runningServer != null)
                {
                    runningServer.Server.UpdateSocketSettings(endpoint.GetSocketSettings());
                    mRunningSocketBasedServers.Remove(runningServer);
                    mRunningSocketBasedServers.Add(new RunningSocketBasedServer(endpoint, runningServer.Server));
                }
            }

            foreach (EndPoint endpoint in diff.ToSetSslCertificate())
            {
                RunningSocketBasedServer runningServer = mRunningSocketBasedServers.Find(
                    r => r.EndPoint.Port == endpoint.Port);

                if (runningServer != null)
                {
                    // If the PFX cannot be loaded, the server keeps its old certificate and its
                    // old endpoint record. A later network.conf change therefore still sees the
                    // certificate difference.
                    System.Security.Cryptography.X509Certificates.X509Certificate certificate =
                        PfxCertificate.Load(endpoint.SslPfxFile, endpoint.SslPfxFilePassword);
                    if (certificate == null)
                    {
                        mLog.ErrorFormat("Port: {0}. Can't change certificate settings", endpoint.Port);
                        continue;
                    }

                    runningServer.Server.SetCertificate(certificate);
                    mRunningSocketBasedServers.Remove(runningServer);
                    mRunningSocketBasedServers.Add(new RunningSocketBasedServer(endpoint, runningServer.Server));
                }
            }

            // New endpoints use the stub list built in Init and are appended to the same list
            // instance.
            if (diff.ToStart().Count > 0)
                mRunningSocketBasedServers.AddRange(
                    StartPlasticProtocolServer.StartEndpoints(mStubList, diff.ToStart()));

            InitPortsWithoutRemoting(mRunningSocketBasedServers);

            if (ServerConf.Get().IsMultiInstanceServer())
                ServiceGarage.Get().InitMultiInstanceForwarding(
                    ServerConf.Get().Port.Number);
        }

        /// <summary>
        /// Picks the first plain and the first SSL endpoint in list order and stores their ports in
        /// ServerConf, using -1 for a kind that is absent. Example: plain 8087 and SSL 8088 give
        /// (8087, 8088); a list holding only SSL 8088 gives (-1, 8088).
        /// </summary>
        static void InitPortsWithoutRemoting(List<RunningSocketBasedServer> runningSocketBasedServers)
        {
            int plainPort = -1;
            int sslPort = -1;

            RunningSocketBasedServer runningServer = runningSocketBasedServers.Find(
                r => r.EndPoint.Security == EndPoint.SecurityType.None);

            RunningSocketBasedServer runningSslServer = runningSocketBasedServers.Find(
                r => r.EndPoint.Security == EndPoint.SecurityType.Ssl);

            if (runningServer != null)
                plainPort = runningServer.EndPoint.Port;

            if (runningSslServer != null)
                sslPort = runningSslServer.EndPoint.Port;

            ServerConf.Get().InitPortsWithoutRemoting(plainPort, sslPort);
        }

        /// <summary>
        /// Thread-pool entry for threaded init: sets up logging for this thread, initializes the
        /// garage passed as state, then starts the ActivityScheduler.
        /// </summary>
        private void InitServicesThread(object param)
        {
            LoggerSetup.InitLogForInitServicesThread();

            ServiceGarage serviceGarage = param as ServiceGarage;
            serviceGarage.InitServices();

            ActivityScheduler.Get().Start();
        }

        /// <summary>
        /// Applies worker pool settings from server.conf. Thread counts of 0 or less leave the pool
        /// as it is, and an empty AbortRequestIfSocketCloses value changes nothing.
        /// </summary>
        internal void ReplaceOldRemotingConfParamsWithServerConf()
        {
            if (ServerConf.Get().GetMinWorkerThreads() > 0)
            {
                mLog.InfoFormat(
                    "Setting MinWorkerThreads from server.conf to {0}",
                    ServerConf.Get().GetMinWorkerThreads());

                WorkerThreadPool.Get().SetMinThreads(ServerConf.Get().GetMinWorkerThreads());
            }

            if (ServerConf.Get().GetMaxWorkerThreads() > 0)
            {
                mLog.InfoFormat(
                    "Setting MaxWorkerThreads from server.conf to {0}",
                    ServerConf.Get().GetMaxWorkerThreads());

                WorkerThreadPool.Get().SetMaxThreads(ServerConf.Get().GetMaxWorkerThreads());
            }

            if (!string.IsNullOrEmpty(ServerConf.Get().GetAbortRequestIfSocketCloses()))
            {
                string abortRequestIfSocketClosesRaw =
                    ServerConf.Get().GetAbortRequestIfSocketCloses().ToLower();

                // Compared after lowercasing. False or NO selects DontAbortThreadIfSocketCloses;
                // any other non-empty value, such as true or maybe, selects
                // AbortThreadIfSocketCloses.
                bool abortRequestIfSocketCloses = abortRequestIfSocketClosesRaw == "false"
                                                  || abortRequestIfSocketClosesRaw == "no";

                mLog.InfoFormat(
                    "Setting AbortRequestIfSocketCloses from server.conf to {0}",
                    abortRequestIfSocketClosesRaw);

                if (abortRequestIfSocketCloses)
                    WorkerThreadPool.Get().DontAbortThreadIfSocketCloses();
                else
                    WorkerThreadPool.Get().AbortThreadIfSocketCloses();
            }
        }

        /// <summary>
        /// Starts APM only when both an API key and a server name are configured; otherwise it logs
        /// and returns without starting the scheduler. The request and event registrars and the
        /// sender share one ApmEnqueuedData instance, and the sender posts through a RestApi built
        /// from the base URI and the key.
        /// </summary>
        private static void StartApmTracking(ApmScheduler apmScheduler)
        {
            string apiKey = ServerConf.Get().GetApmApiKey();
            string serverName = ServerConf.Get().GetApmServerName();

            if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(serverName))
            {
                mLog.Info("Apm tracking enabled but configuration missing.");
                return;
            }

            string nodeName = ServerConf.Get().GetNodeName();

            ApmEnqueuedData apmEnqueuedData = new ApmEnqueuedData();

            apmScheduler.Start(
                new RegisterApmRequests(serverName, nodeName, apmEnqueuedData),
                new RegisterApmEvents(serverName, nodeName, apmEnqueuedData),
                new SendApmData(
                    new RestApi(ApiUris.GetBaseUri(), apiKey),
                    new Codice.CM.Server.Apm.Elasticsearch(),
                    apmEnqueuedData),
                ApmScheduler.TimeoutSettings.DEFAULTS);
        }

        /// <summary>
        /// Messages from this class and from its nested reloaders all go to the Daemon logger.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Daemon");

        bool mbIsCloudEditionLocalServer;
        bool mbIsALocalOnlyServerEdition;
        bool mbIsTubeLicensed;
        bool mbIsApmTrackingEnabled;
        EventSenderScheduler mEventSenderScheduler;

        AutoDiscoveryService mAutoDiscoveryService;
        OrganizationUsageMonitor mOrganizationUsageMonitor = null;

        LoaderConfig mConfig;
        StubList mStubList;
        PlasticWebSocketService mWebSocketService;
        PlugService mDevopsPlugService;
        MergebotService mDevopsMergebotService;
        BuildPlasticUrl mBuildPlasticUrl;

        /// <summary>
        /// Starts empty. In non-local editions Init replaces it with the list returned by
        /// StartPlasticProtocolServer, and ReloadNetworkConf then edits that list in place.
        /// </summary>
        List<RunningSocketBasedServer> mRunningSocketBasedServers =
            new List<RunningSocketBasedServer>();

        /// <summary>
        /// This field and the three below are created with the runner, so CleanUp can call Stop on
        /// them even when Init never started them.
        /// </summary>
        ReadWatchDogCommands mReadWatchDogCommands = new ReadWatchDogCommands();
        ReadShellCommands mReadShellCommands = new ReadShellCommands();
        AlertWatchDogAboutProblems mAlertWatchDogAboutProblems = new AlertWatchDogAboutProblems();
        ApmScheduler mApmScheduler = new ApmScheduler();

        /// <summary>
        /// One reloader covers all watched files; Init configures it through the Watch methods and
        /// registers it as a scheduled activity.
        /// </summary>
        ConfigReloader mConfigReloader = new ConfigReloader();

        ILdapAuthPerCallControl mLdapAuthPerCallControl;
        IDatalayerControl mDatalayerControl;
        ILicenseControl mLicenseControl;

        /// <summary>
        /// Scheduled activity that polls watched files and calls back into SystemRunner. Each Watch
        /// method creates one sub-watcher, and watchers left null are skipped, so only the files
        /// that were set up are checked.
        /// </summary>
        class ConfigReloader : IScheduledActivity
        {
            /// <summary>
            /// Uses the given remoting text as the starting point for comparisons and stores the
            /// SystemRunner that the reload callbacks target.
            /// </summary>
            internal void WatchRemotingConf(
                string remotingConfFileFromServerConf,
                string remotingConfText,
                SystemRunner systemRunner)
            {
                mReloadRemoting = new ReloadRemotingConf(
                    remotingConfFileFromServerConf, remotingConfText);
                mSystemRunner = systemRunner;
            }

            internal void WatchNetworkConf(
                string networkConfPath,
                List<RunningSocketBasedServer> runningServers,
                SystemRunner systemRunner)
            {
                // The list is kept by reference, so later edits SystemRunner makes to its running
                // servers are seen on the next check.
                mReloadNetworkConf = new ReloadNetworkConf(networkConfPath, runningServers);
                mSystemRunner = systemRunner;
            }

            internal void WatchServerConf(string serverConfPath, ServerConfigData serverConfData)
            {
                mReloadServerConf = new ReloadServerConf(serverConfPath, serverConfData);
            }

            internal void WatchStorageConf(string dbConfPath, string jetConfPath)
            {
                mReloadStorageConf = new ReloadStorageConf(dbConfPath, jetConfPath);
            }

            internal void WatchLicenseFile(string licensePath, string licenseTokenPath)
            {
                mReloadLicenseFile = new ReloadLicenseFile(licensePath, licenseTokenPath);
            }

            /// <summary>
            /// The guard flag, read and set under the lock, makes an overlapping run return at once
            /// instead of waiting. The finally block clears it even when a reload throws. Reloads
            /// run in a fixed order: remoting, server.conf, storage, license, network.
            /// </summary>
            void IScheduledActivity.Execute()
            {
                lock (this)
                {
                    if (mbRunning)
                        return;
                    mbRunning = true;
                }

                try
                {
                    if (mReloadRemoting != null)
                        mReloadRemoting.Run(mSystemRunner);

                    if (mReloadServerConf != null)
                        mReloadServerConf.Run(mSystemRunner);

                    if (mReloadStorageConf != null)
                        mReloadStorageConf.Run(mSystemRunner);

                    if (mReloadLicenseFile != null)
                        mReloadLicenseFile.Run(mSystemRunner);

                    if (mReloadNetworkConf != null)
                        mReloadNetworkConf.Run(mSystemRunner);
                }
                finally
                {
                    lock (this)
                    {
                        mbRunning = false;
                    }
                }
            }

            /// <summary>
            /// Detects remoting.conf changes in two steps: the file's write time must change, and
            /// then the re-read, trimmed text must differ when compared without regard to case.
            /// </summary>
            class ReloadRemotingConf
            {
                internal ReloadRemotingConf(string remotingConfFileFromServerConf, string remotingConfText)
                {
                    // The timestamp is read before the path is trimmed; every later check uses the
                    // trimmed path.
                    mRemotingConfLastWriteTime = File.GetLastWriteTime(remotingConfFileFromServerConf);
                    mRemotingConfFileFromServerConf = remotingConfFileFromServerConf.Trim();
                    mRemotingConfText = remotingConfText;
                }

                internal void Run(SystemRunner systemRunner)
                {
                    DateTime lastWriteTime = File.GetLastWriteTime(mRemotingConfFileFromServerConf);
                    if (lastWriteTime == mRemotingConfLastWriteTime)
                        return;

                    // The new write time is stored before the text comparison, so a touch that
                    // leaves the text the same is noted once and then ignored.
                    mRemotingConfLastWriteTime = lastWriteTime;

                    string remotingConfText = RemotingServerControl.GetRemotingConf(
                        mRemotingConfFileFromServerConf, null, null, null).Trim();

                    if (string.Compare(mRemotingConfText, remotingConfText, true) == 0)
                        return;

                    mLog.Info("remoting.conf changed. Stopping network and restarting with new config");
                    mRemotingConfText = remotingConfText;

                    // The network is rebuilt before ServerConf ports are reinitialized from the
                    // new text, and worker-thread settings are reapplied after that.
                    systemRunner.ReloadRemotingConf(mRemotingConfText);

                    ServerConf.Get().InitPorts(RemotingConfigParser.FromContent(remotingConfText));

                    systemRunner.ReplaceOldRemotingConfParamsWithServerConf();
                }

                DateTime mRemotingConfLastWriteTime;
                string mRemotingConfText;
                string mRemotingConfFileFromServerConf;
            }

            /// <summary>
            /// Detects network.conf changes by write time, then diffs the running endpoints against
            /// the loaded file and hands only real differences to SystemRunner.ReloadNetworkConf.
            /// </summary>
            class ReloadNetworkConf
            {
                internal ReloadNetworkConf(
                    string networkConfPath,
                    List<RunningSocketBasedServer> runningServers)
                {
                    mNetworkConfLastWriteTime = File.GetLastWriteTime(networkConfPath);
                    mNetworkConfPath = networkConfPath;
                    mRunningServers = runningServers;
                }

                internal void Run(SystemRunner systemRunner)
                {
                    DateTime lastWriteTime = File.GetLastWriteTime(mNetworkConfPath);
                    if (lastWriteTime == mNetworkConfLastWriteTime)
                        return;

                    mNetworkConfLastWriteTime = lastWriteTime;

                    List<EndPoint> networkConf = Codice.CM.Server.Configuration.
                        NetworkConfiguration.Load(mNetworkConfPath);

                    // mRunningServers is the same list SystemRunner edits, so the diff compares
                    // against endpoints as updated by earlier reloads.
                    List<EndPoint> runningEndPoints = mRunningServers.Select(
                        r => r.EndPoint).ToList();

                    Configuration.NetworkConfiguration.Diff diff = Configuration.NetworkConfiguration.Diff.Create(runningEndPoints, networkConf);
                    if (diff.NothingChanged())
                    {
                        mLog.Info("network.conf file changed, but no relevant configuration changes detected. Skipping.");
                        return;
                    }

                    mLog.Info("network.conf configuration changed, applying changes");

                    systemRunner.ReloadNetworkConf(diff);
                }

                string mNetworkConfPath;
                DateTime mNetworkConfLastWriteTime;
                List<RunningSocketBasedServer> mRunningServers;
            }

            /// <summary>
            /// Reloads server.conf and applies the settings that need action beyond
            /// ServerConf.Reload, comparing each against the previous baseline.
            /// </summary>
            class ReloadServerConf
            {
                internal ReloadServerConf(
                    string serverConfFile,
                    ServerConfigData serverConfData)
                {
                    mServerConfLastWriteTime = File.GetLastWriteTime(serverConfFile);
                    mServerConfFile = serverConfFile;
                    mServerConfData = serverConfData;
                }

                internal void Run(SystemRunner systemRunner)
                {
                    DateTime lastWriteTime = File.GetLastWriteTime(mServerConfFile);
                    if (lastWriteTime == mServerConfLastWriteTime)
                        return;

                    // Stored before the content check, so a rewrite with identical content is
                    // skipped by AreEqual and not reconsidered until the file is written again.
                    mServerConfLastWriteTime = lastWriteTime;

                    ServerConfigData serverConf =
                        ServerConfigDataFile.Load(mServerConfFile);

                    if (AreEqual(serverConf, mServerConfData))
                        return;

                    mLog.Info("server.conf changed. Reloading");

                    // ServerConf.Reload runs before the per-setting checks. Every ServerConf.Get()
                    // call below then reads the new values, while mServerConfData still holds the
                    // old ones for comparison.
                    ServerConf.Reload(serverConf);

                    if (mServerConfData.Language != serverConf.Language)
                    {
                        mLog.InfoFormat(
                            "Language changed from [{0}] to [{1}]", mServerConfData.Language, serverConf.Language);

                        Localization.Init(serverConf.Language);
                    }

                    if (mServerConfData.EnableDiscoveryService != serverConf.EnableDiscoveryService)
                    {
                        mLog.InfoFormat(
                            "EnableDiscoveryService changed from [{0}] to [{1}]", mServerConfData.EnableDiscoveryService, serverConf.EnableDiscoveryService);

                        // Acts on the reloaded value rather than the direction of the change,
                        // starting a fresh discovery service or stopping the running one.
                        if (ServerConf.Get().EnableDiscoveryService())
                            systemRunner.StartDiscoveryService();
                        else
                            systemRunner.StopDiscoveryService();
                    }

                    // The LDAP control is re-initialized on every accepted change, even when LDAP
                    // settings did not change. Outside LDAP mode it gets an empty key and a zero
                    // expiration.
                    if (ServerConf.Get().GetSEIDWorkingMode() == SEIDWorkingMode.LDAPWorkingMode)
                    {
                        systemRunner.InitLdapAuthPerCall(
                            ServerConf.Get().GetLdapTokenPrivateKey(),
                            ServerConf.Get().GetLdapTokenExpiration());
                    }
                    else
                    {
                        systemRunner.InitLdapAuthPerCall(
                            string.Empty, TimeSpan.Zero);
                    }

                    // The thread count is applied from ServerConf after its change is detected; a
                    // value of 0 or less is passed through here, unlike at startup.
                    if (mServerConfData.MinWorkerThreads != serverConf.MinWorkerThreads)
                    {
                        mLog.InfoFormat(
                            "MinWorkerThreads changed from [{0}] to {1}", mServerConfData.MinWorkerThreads, serverConf.MinWorkerThreads);

                        WorkerThreadPool.Get().SetMinThreads(ServerConf.Get().GetMinWorkerThreads());
                    }

                    if (mServerConfData.MaxWorkerThreads != serverConf.MaxWorkerThreads)
                    {
                        mLog.InfoFormat(
                            "MaxWorkerThreads changed from [{0}] to [{1}]", mServerConfData.MaxWorkerThreads, serverConf.MaxWorkerThreads);

                        WorkerThreadPool.Get().SetMaxThreads(ServerConf.Get().GetMaxWorkerThreads());
                    }

                    // A change is applied only when the new value is non-empty; changing to empty
                    // leaves the pool's current behavior. Parsing matches
                    // ReplaceOldRemotingConfParamsWithServerConf.
                    if (mServerConfData.AbortRequestIfSocketCloses != serverConf.AbortRequestIfSocketCloses
                        && !string.IsNullOrEmpty(ServerConf.Get().GetAbortRequestIfSocketCloses()))
                    {
                        mLog.InfoFormat(
                            "AbortRequestIfSocketCloses changed from [{0}] to [{1}]", mServerConfData.AbortRequestIfSocketCloses, serverConf.AbortRequestIfSocketCloses);

                        string abortRequestIfSocketClosesRaw =
                        ServerConf.Get().GetAbortRequestIfSocketCloses().ToLower();

                        bool abortRequestIfSocketCloses = abortRequestIfSocketClosesRaw == "false"
                                                          || abortRequestIfSocketClosesRaw == "no";

                        if (abortRequestIfSocketCloses)
                            WorkerThreadPool.Get().DontAbortThreadIfSocketCloses();
                        else
                            WorkerThreadPool.Get().AbortThreadIfSocketCloses();
                    }

                    // Becomes the baseline for the next comparison.
                    mServerConfData = serverConf;
                }

                /// <summary>
                /// Compares by serialized form: both objects are written with XmlSerializer and the
                /// bytes compared one by one. Only members the serializer writes count toward
                /// equality, and a length difference decides early.
                /// </summary>
                static bool AreEqual(ServerConfigData a, ServerConfigData b)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ServerConfigData));

                    byte[] a_bytes;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        serializer.Serialize(ms, a);
                        a_bytes = ms.ToArray();
                    }

                    byte[] b_bytes;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        serializer.Serialize(ms, b);
                        b_bytes = ms.ToArray();
                    }

                    if (a_bytes.Length != b_bytes.Length)
                        return false;

                    for (int i = 0; i < a_bytes.Length; i++)
                    {
                        if (a_bytes[i] != b_bytes[i])
                            return false;
                    }

                    return true;
                }

                ServerConfigData mServerConfData;
                string mServerConfFile;
                DateTime mServerConfLastWriteTime;
            }

            /// <summary>
            /// Watches both storage files; a change to either one reconfigures the datalayer once.
            /// </summary>
            class ReloadStorageConf
            {
                internal ReloadStorageConf(string dbConfFile, string jetConfFile)
                {
                    mDbConf = new ConfFile();
                    mDbConf.Init(dbConfFile);

                    mJetConf = new ConfFile();
                    mJetConf.Init(jetConfFile);
                }

                internal void Run(SystemRunner systemRunner)
                {
                    string dbChangeReason;
                    string jetChangeReason;

                    // Both Changed calls always run, so each file's stored timestamp is updated
                    // even when the other file already changed.
                    bool bJetChanged = mJetConf.Changed(out jetChangeReason);
                    bool bDbChanged = mDbConf.Changed(out dbChangeReason);

                    if (!bJetChanged && !bDbChanged)
                        return;

                    // Skipped only when the jet file changed while neither file exists. If only
                    // the db file changed, this check does not apply and the datalayer is
                    // reconfigured.
                    if (bJetChanged && !mJetConf.Exists() && !mDbConf.Exists())
                    {
                        mLog.Info("Jet configuration has been deleted but db.conf doesn't exist. Won't reload config.");
                        return;
                    }

                    if (bJetChanged)
                        mLog.InfoFormat("Jet config changed. Reason: [{0}]", jetChangeReason);

                    if (bDbChanged)
                        mLog.InfoFormat("Db config changed. Reason: [{0}]", dbChangeReason);

                    systemRunner.ReconfigureDatalayer();
                }

                ConfFile mJetConf;
                ConfFile mDbConf;
            }

            /// <summary>
            /// Watches the license file and the license token file; a change to either one reloads
            /// the license once.
            /// </summary>
            class ReloadLicenseFile
            {
                internal ReloadLicenseFile(string licenseFile, string licenseTokenFile)
                {
                    mLicenseFile = new ConfFile();
                    mLicenseFile.Init(licenseFile);

                    mTokenFile = new ConfFile();
                    mTokenFile.Init(licenseTokenFile);
                }

                internal void Run(SystemRunner systemRunner)
                {
                    string licenseChangeReason;
                    string tokenFileChangeReason;

                    bool bLicenseChanged = mLicenseFile.Changed(out licenseChangeReason);
                    bool bTokenFileChanged = mTokenFile.Changed(out tokenFileChangeReason);

                    if (!bTokenFileChanged && !bLicenseChanged)
                        return;

                    // Unlike the storage check, this skip applies whichever file changed. With
                    // both files absent nothing is reloaded, though both timestamps were already
                    // updated above.
                    if (!mTokenFile.Exists() && !mLicenseFile.Exists())
                    {
                        mLog.Info("plasticd.token.lic doesn't exist and plastic.lic doesn't exist. Won't reload config.");
                        return;
                    }

                    if (bTokenFileChanged)
                        mLog.InfoFormat("plasticd.token.lic changed. Reason: [{0}]", tokenFileChangeReason);

                    if (bLicenseChanged)
                        mLog.InfoFormat("plastic.lic changed. Reason: [{0}]", licenseChangeReason);

                    systemRunner.ReloadLicense();
                }

                ConfFile mLicenseFile;
                ConfFile mTokenFile;
            }

            /// <summary>
            /// Tracks one file's last write time, using DateTime.MinValue to mean the file was
            /// absent.
            /// </summary>
            class ConfFile
            {
                internal void Init(string path)
                {
                    mLastWriteTime = DateTime.MinValue;
                    mConfFile = path;
                    if (File.Exists(mConfFile))
                        mLastWriteTime = File.GetLastWriteTime(mConfFile);
                }

                /// <summary>
                /// Each call updates the stored time. Absent then present gives true with a created
                /// reason. Present both times gives true only if the write time moved, with a
                /// changed reason in either case. Present then absent gives true with a deleted
                /// reason, and absent both times gives false.
                /// </summary>
                internal bool Changed(out string reason)
                {
                    reason = string.Empty;

                    DateTime previousWriteTime = mLastWriteTime;

                    if (File.Exists(mConfFile))
                    {
                        mLastWriteTime = File.GetLastWriteTime(mConfFile);

                        if (previousWriteTime == DateTime.MinValue)
                        {
                            reason = mConfFile + " has been created";
                            return true;
                        }

                        reason = mConfFile + " changed";
                        return previousWriteTime != mLastWriteTime;
                    }

                    mLastWriteTime = DateTime.MinValue;
                    reason = mConfFile + " has been deleted";
                    return previousWriteTime != DateTime.MinValue;
                }

                internal bool Exists()
                {
                    return File.Exists(mConfFile);
                }

                DateTime mLastWriteTime;
                string mConfFile;
            }

            /// <summary>
            /// Read and written only under lock(this) in Execute.
            /// </summary>
            bool mbRunning;

            ReloadRemotingConf mReloadRemoting;
            ReloadServerConf mReloadServerConf;
            ReloadStorageConf mReloadStorageConf;
            ReloadLicenseFile mReloadLicenseFile;
            ReloadNetworkConf mReloadNetworkConf;
            /// <summary>
            /// Target of every callback; assigned only by WatchRemotingConf or WatchNetworkConf.
            /// </summary>
            SystemRunner mSystemRunner;
        }

        /// <summary>
        /// Splits byte counts by whether the call had a repository. RepId.Invalid books them per
        /// organization and user only; any other id books them per organization, user and
        /// repository.
        /// </summary>
        internal class TransferredBytesUsageLogger :
            PlasticPipe.Server.CallLog.ITransferredBytesLogger
        {
            public void Log(string organization, string user,
                RepId repId, ulong receivedBytes, ulong sentBytes)
            {
                if (repId.Equals(RepId.Invalid))
                {
                    ServerPartialUsage.AddReceivedBytes(
                        organization, user, receivedBytes);
                    ServerPartialUsage.AddSentBytes(
                        organization, user, sentBytes);

                    return;
                }

                ServerPartialUsage.AddReceivedBytes(
                        organization, user, repId, receivedBytes);
                ServerPartialUsage.AddSentBytes(
                    organization, user, repId, sentBytes);
            }
        }

        /// <summary>
        /// Receives the token private key and expiration, from Init and on each accepted
        /// server.conf reload; outside LDAP mode the reload passes an empty key and a zero
        /// expiration.
        /// </summary>
        public interface ILdapAuthPerCallControl
        {
            bool Init(string tokenPrivateKey, System.TimeSpan tokenExpiration);
        }

        /// <summary>
        /// Called through ReconfigureDatalayer when the db or jet configuration file changes.
        /// </summary>
        public interface IDatalayerControl
        {
            void Reconfigure();
        }

        /// <summary>
        /// Called through ReloadLicense when the license or license token file changes and at least
        /// one of them exists.
        /// </summary>
        public interface ILicenseControl
        {
            void ReloadLicense();
        }
    }
}
