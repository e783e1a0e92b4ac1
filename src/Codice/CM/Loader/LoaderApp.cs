/*
 * Entry point of the server loader. It parses command-line arguments and either hands a subcommand
 * to its own tool, or sets up configuration, localization, logging and service registration and
 * then boots the server. Run applies command-line overrides to the shared ServerConf object and
 * initializes, in order, the datalayer, ports, buffer pool, audit log, web admin and per-call
 * authentication. It then builds a SystemRunner and passes it to one launch mode: daemon, service,
 * smoke test or interactive console. Each launch mode calls runner.Init, waits for its own stop
 * condition and calls runner.CleanUp in a finally block. InitConfiguration must run before Run,
 * because Run reads ServerConf.Get() throughout.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.Utils.Buffers;

using Codice.CM.Common;
using Codice.CM.ConfigureHelper;

using Codice.CM.Daemon;
using Codice.CM.Daemon.Worker;
using Codice.CM.Server;
using Codice.CM.Server.WatchDog;
using Codice.CM.Server.WebAdmin;
using Codice.CM.Loader.JetConvert;
using Codice.CM.Loader.UriLauncher;

using SecurityManager;
using SecurityManager.License;
using SecurityManager.Tokens;
using PlasticPipe.Server;

namespace Codice.CM.Loader
{
    /// <summary>
    /// Static-only host for the loader: Main, the launch modes, the console command handlers and
    /// small adapters that SystemRunner and OrganizationContext call back into.
    /// </summary>
    public class LoaderApp
    {
        /// <summary>
        /// Returns the process exit code. Only the subcommand path and the service-management path
        /// return a code other than 0. Any exception from startup or from Run is printed, logged as
        /// fatal with its stack trace at debug level, and ends the process with exit code 1.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                // Captured before anything else, so the recorded start tick comes before the
                // optional --sleep delay and all configuration work.
                SystemRunner.InitTime = Environment.TickCount;

                LoaderArguments sargs = new LoaderArguments(args);

                // Runs before subcommand dispatch, so --sleep also delays subcommands.
                SleepFromArgument(sargs);

                // Subcommands configure only logging and return straight away. They skip
                // InitConfiguration, localization, service management and Run entirely.
                if (!string.IsNullOrEmpty(sargs.Subcommand))
                {
                    ConfigureLogging(sargs, LOADER_LOG_DEFAULT_FILE, GetNodeNameArgValue(sargs));
                    return RunSubcommand(sargs);
                }

                // Configuration is loaded before localization because InitLocalization reads the
                // language from ServerConf.
                InitConfiguration(sargs);

                InitLocalization();

                string nodeNameCli = GetNodeNameArgValue(sargs);
                // Logging is configured after ServerConf is initialized on this path, whereas the
                // subcommand path configures it with no server configuration loaded.
                ConfigureLogging(sargs, LOADER_LOG_DEFAULT_FILE, nodeNameCli);

                // Defaults to 1 and is only meaningful when ManageService returns true, in which
                // case Main returns whatever value ManageService wrote through the ref parameter
                // and skips the server start.
                int exitCode = 1;
                if (ServiceHandler.ManageService(SERVICE_NAME,
                        System.Reflection.Assembly.GetExecutingAssembly().Location,
                        args, ref exitCode))
                {
                    return exitCode;
                }

                // Applied just before Run so that all outgoing HTTPS calls made by the running
                // server use the widened protocol set.
                ConfigureSecurityProtocol();

                Run(sargs);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                log.Fatal(e.Message);
                log.Debug(e.Message + "\n" + e.StackTrace);
                Environment.Exit(1);
            }

            return 0;
        }

        /// <summary>
        /// Chooses the subcommand handler by exact, case-sensitive string comparison with the
        /// ServerArguments constants and returns that handler's exit code. An unrecognized
        /// subcommand returns 1 without printing anything. Most handlers receive only the trailing
        /// SubcommandArguments, while the web admin launcher and the blob conversion command
        /// receive the whole LoaderArguments object.
        /// </summary>
        static int RunSubcommand(LoaderArguments sargs)
        {
            string subcommand = sargs.Subcommand;
            string[] subcommandArgs = sargs.SubcommandArguments;

            if (subcommand == ServerArguments.CONFIGURE_SUBCOMMAND)
                return Codice.Server.ConfigureServer.ConfigureLoader.Configure(
                    subcommandArgs);

            if (subcommand == ServerArguments.SHELL_SUBCOMMAND)
                return Codice.CM.Loader.Shell.Shell.Run();

            if (subcommand == ServerArguments.PROXY_SUBCOMMAND)
                return Codice.CM.PlasticCacheServer.PlasticCacheServerApp.Run(subcommandArgs);

            if (subcommand == ServerArguments.UMTOOL_SUBCOMMAND)
                return Codice.CM.Server.umtool.UmTool.Run(subcommandArgs);

            if (subcommand == ServerArguments.LAUNCH_WEBADMIN_SUBCOMMAND)
                return WebAdminUriLauncher.Run(sargs);

            if (subcommand == ServerArguments.JET_CONVERT_BLOB_CLOUD_SUBCOMMAND)
                return JetConvertToCloudBlobCommand.Run(sargs);

            if (subcommand == ServerArguments.ADMIN_PWD_SUBCOMMAND)
                return global::AdminConsolePwd.AdminConsolePwd.Run(subcommandArgs);

            return 1;
        }

        /// <summary>
        /// Boots the server from already-initialized configuration and blocks inside
        /// LaunchDotNetService until the chosen launch mode ends. It then stops the audit log and
        /// web server and releases the per-thread datalayer, mirroring the setup steps. An OS the
        /// edition does not allow throws a CmException, which Main turns into exit code 1.
        /// </summary>
        static void Run(LoaderArguments sargs)
        {
            CheckOSIsAllowed();

            ProcessChannel watchdogChannel = null;
            // A watchdog channel is built only when both --watchdogin and --watchdogout are given;
            // with either one missing it stays null. The paths are made absolute against the
            // current directory.
            if (sargs.Exists("--watchdogin") && sargs.Exists("--watchdogout"))
            {
                watchdogChannel = ProcessChannel.Create(DateTime.Now,
                    Path.GetFullPath(sargs.GetArgumentValue("--watchdogin")),
                    Path.GetFullPath(sargs.GetArgumentValue("--watchdogout")));
            }

            // Help is checked after the OS check and the watchdog channel setup, so --help still
            // fails on a disallowed OS.
            if (sargs.ShowHelp)
            {
                PrintUsage();
                return;
            }

            // A missing organizations file is silently ignored by
            // SetOrganizationsProviderFromFile, leaving the default provider in place.
            if (sargs.Exists("--organizations"))
                SetOrganizationsProviderFromFile(sargs.GetArgumentValue("--organizations"));

            if (sargs.Exists("--debugmode"))
                HackTransactionMode.Activate();

            // The transaction timeout is stored as the raw argument string, with no parsing or
            // validation here.
            if (sargs.Exists("--trtime"))
                ServerConf.Get().GetServerConfigData().TransactionTimeout = sargs.GetArgumentValue("--trtime");

            // Overrides any node name from the configuration file. The same value was already
            // forced into logging by ConfigureLogging in Main.
            if (sargs.Exists("--nodename"))
                ServerConf.Get().GetServerConfigData().NodeName = sargs.GetArgumentValue("--nodename");

            if (sargs.Exists("--pastmode"))
                PastMode.Activate();

            log.Info("Initialize Datalayer");

            // The datalayer is initialized before the license checks and port setup below, and
            // before SetDatalayerParameters can override its storage parameters.
            Codice.CM.Data.Datalayer.Initialize();

            // When the configuration asks for a new datalayer per call, this thread gets its own
            // datalayer instance, which is released at the end of Run.
            if (ServerConf.Get().UseNewDatalayerPerCall())
                Codice.CM.Data.Datalayer.CreateAzureDatalayerForThisThread();

            LicenseFeaturesChecker.CheckTeamEditionConfig(ServerConf.Get());

            bool isCloudEdition = LicenseFeaturesChecker.IsCloudEdition();

            // Cloud and DVCS editions are both treated as local-only servers, which keeps the web
            // admin from starting and disables the console's startwebadmin and stopwebadmin
            // commands.
            bool isLocalOnlyServer = isCloudEdition || LicenseFeaturesChecker.IsDvcsEdition();

            if (LicenseFeaturesChecker.IsAvailableGitServerMode())
            {
                // A missing or non-numeric git port argument becomes -1 through
                // GetPortFromArgument and is passed on as -1.
                int gitTcpPort = GetPortFromArgument(sargs.GetArgumentValue("--git-tcp-port"));
                int gitHttpPort = GetPortFromArgument(sargs.GetArgumentValue("--git-http-port"));
                SystemRunner.EnableGitServerFeature(gitTcpPort, gitHttpPort);
            }

            if (!ServerArguments.IsWindows())
                ProcessNameSetter.SetProcessName("plasticd5");

            // Falls back to 8087 for remoting and 8088 for SSL when the flags are absent. A
            // present but invalid value becomes -1 instead of the default.
            int remotingPort = sargs.Exists("--port") ?
                GetPortFromArgument(sargs.GetArgumentValue("--port")) : 8087;

            int sslRemotingPort = sargs.Exists("--sslport") ?
                GetPortFromArgument(sargs.GetArgumentValue("--sslport")) : 8088;

            ServerConf.Get().InitPortsWithoutRemoting(remotingPort, sslRemotingPort);

            LoaderConfig loaderConfig = null;

            // Any one of --dbpath, --dbprefix or --dbsuffix is enough; the flags that are not
            // given are passed as whatever GetArgumentValue returns for an absent argument.
            if (AreStorageParametersPresent(sargs))
            {
                Codice.CM.Data.Datalayer.SetDatalayerParameters(
                    sargs.GetArgumentValue("--dbpath"),
                    sargs.GetArgumentValue("--dbprefix"),
                    sargs.GetArgumentValue("--dbsuffix"));
            }

            // These overrides touch only port objects that the configuration already defines. A
            // flag for a port whose object is null is ignored, and --port is parsed a second time
            // here.
            if (sargs.Exists("--port") && ServerConf.Get().Port != null)
                ServerConf.Get().Port.Number = GetPortFromArgument(sargs.GetArgumentValue("--port"));
            if (sargs.Exists("--frontendport") && ServerConf.Get().FrontendPort != null)
                ServerConf.Get().FrontendPort.Number = GetPortFromArgument(sargs.GetArgumentValue("--frontendport"));
            if (sargs.Exists("--sslport") && ServerConf.Get().SslPort != null)
                ServerConf.Get().SslPort.Number = GetPortFromArgument(sargs.GetArgumentValue("--sslport"));

            if (sargs.Exists("--tubeconf"))
                PlasticPipe.Tube.PlasticTubeConfigurationReader.SetTubeConfigurationFilePath(sargs.GetArgumentValue("--tubeconf"));

            // The web admin and websocket port overrides apply only when the matching feature is
            // enabled in the configuration; otherwise the flags have no effect.
            if (ServerConf.Get().StartWebAdminTool() && sargs.Exists("--webadminport"))
                ServerConf.Get().GetServerConfigData().WebAdminToolPort = GetPortFromArgument(sargs.GetArgumentValue("--webadminport"));

            if (ServerConf.Get().EnableDevOps() && sargs.Exists("--websocketport"))
                ServerConf.Get().GetServerConfigData().WebSocketServerPort = GetPortFromArgument(sargs.GetArgumentValue("--websocketport"));

            int minBufferSize = ServerConf.Get().GetBufferPoolMinBufferSize();
            int maxBufferSize = ServerConf.Get().GetBufferPoolMaxBufferSize();
            // Each spec string is a semicolon-separated list of size=value pairs. It is passed
            // together with the configured value to FlexibleBufferPoolConfig, which builds the
            // dictionaries keyed by buffer size.
            Dictionary<int, int> numBuffersBeforeWait = FlexibleBufferPoolConfig.GetNumBuffersBeforeWaitBySize(ServerConf.Get().GetBufferPoolNumBuffersBeforeWait(), "32KB=40;64KB=40;128KB=20;256KB=20;512KB=10;1MB=10;2MB=10;4MB=20;8MB=20;16MB=10");
            Dictionary<int, int> waitTimes = FlexibleBufferPoolConfig.GetWaitTimesBySize(ServerConf.Get().GetBufferPoolWaitTime(), "32KB=10;64KB=10;128KB=25;256KB=25;512KB=25;1MB=50;2MB=50;4MB=100;8MB=150;16MB=200");

            FlexibleBufferPool flexibleBufferPool = FlexibleBufferPool.BuildPool(minBufferSize, maxBufferSize, numBuffersBeforeWait, waitTimes);
            // Installs the pool as the process-wide shared instance before the loader config is
            // read and the runner is built.
            FlexibleBufferPool.InitShared(flexibleBufferPool);

            loaderConfig = LoaderConfigStorer.Load();

            InitAuditLog();

            bool startWebAdmin = ServerConf.Get().StartWebAdminTool();
            bool isCloud2 = ServerConf.Get().IsCloud2();
            // Cloud2 mode turns off the regular web admin start. For example, with startWebAdmin
            // true and isCloud2 true, the server starts with (port, false, true).
            if (startWebAdmin&& isCloud2)
                startWebAdmin = false;

            // Local-only servers never start the web server. Otherwise it starts when either the
            // web admin tool or Cloud2 mode is enabled; with both off, isWebAdminAllowed is false
            // and the shutdown step at the end of Run is skipped too.
            bool isWebAdminAllowed = (startWebAdmin || isCloud2) && !isLocalOnlyServer;

            if (isWebAdminAllowed)
                WebServer.Start(ServerConf.Get().GetWebAdminToolPort(), startWebAdmin, isCloud2);

            LdapAuthPerCall ldapAuthPerCall = new LdapAuthPerCall();

            // The same LDAP per-call object is given both to this authenticator and to the
            // SystemRunner below.
            SecurityManager.AuthPerCall authPerCall = new SecurityManager.AuthPerCall(ldapAuthPerCall, Cloud1MinimumRequiredVersion.Build());

            // Registers the authenticator's remoting and protocol handlers with the pipe server
            // layer before the runner starts listening.
            PlasticPipe.Server.AuthPerCall.SetAuthPerCallDelegates(authPerCall.RunRemoting, authPerCall.RunPlaticProto);

            SystemRunner systemRunner = new SystemRunner(
                loaderConfig, isCloudEdition, isLocalOnlyServer,
                LicenseFeaturesChecker.IsTubeEnabled(),
                LicenseFeaturesChecker.IsApmTrackingEnabled(),
                ldapAuthPerCall, new DatalayerControl(), new LicenseControl());

            // An unconfigured server returns before launching anything. Service, daemon and tray
            // modes report the warning through ServiceHandler, and the plain console prints it.
            if (!ServerConf.Get().AreLanguageAndUsersConfigured())
            {
                string warnNotifyMessage = Localization.GetString("SERVER_NOT_CONFIGURED");
                log.Warn(warnNotifyMessage);
                if (sargs.RunAsService || sargs.RunAsDaemon || sargs.RunTrayIcon)
                {
                    ServiceHandler.NotifyMessage(
                        warnNotifyMessage,
                        "Warn");
                    return;
                }
                Console.WriteLine(warnNotifyMessage);
                return;
            }

            // Blocks until the selected launch mode finishes; the shutdown steps below run only
            // after it returns.
            LaunchDotNetService(
                systemRunner,
                watchdogChannel,
                sargs,
                isLocalOnlyServer);

            Codice.Audit.Log.Stop();

            if (isWebAdminAllowed)
                WebServer.Shutdown();

            log.Debug("System finished");

            if (ServerConf.Get().UseNewDatalayerPerCall())
                Codice.CM.Data.Datalayer.CleanupAzureDatalayerForThisThread();
        }

        /// <summary>
        /// Picks exactly one launch mode, in priority order: tray, smoke test, daemon, service, and
        /// console as the default. Tray mode only logs a fatal message and returns, so Run
        /// continues straight to its shutdown steps.
        /// </summary>
        static void LaunchDotNetService(ISystemRunner runner,
            ProcessChannel watchdogChannel,
            LoaderArguments args, bool isLocalOnlyServer)
        {
            if (args.RunTrayIcon)
            {
                log.Fatal("Tray icon mode isn't supported");
                return;
            }

            if (args.RunOnSmokeTestMode)
            {
                LaunchSmokeTestMode(runner,
                    args.GetArgumentValue("--commfile"),
                    args.GetArgumentValue("--stopfile"));
                return;
            }

            if (args.RunAsDaemon)
            {
                // Daemon mode passes the lock file constant and whether --listen-after-start was
                // given; service mode below passes no lock file and false.
                DotNetService.Launch(
                    runner,
                    PLASTICD_LOCK_FILE,
                    args.Exists("--listen-after-start"),
                    watchdogChannel);
                return;
            }

            if (args.RunAsService)
            {
                DotNetService.Launch(runner, null, false, watchdogChannel);
                return;
            }

            if (args.RunOnSmokeTestMode)
            {
                LaunchSmokeTestMode(runner,
                    args.GetArgumentValue("--commfile"),
                    args.GetArgumentValue("--stopfile"));
                return;
            }

            // In console mode the web admin commands are allowed whenever the server is not
            // local-only, whether or not the web admin was started at boot.
            LaunchConsole(
                runner,
                GetCommFilePath(args),
                GetPidFolderPathForTesting(args),
                GetDieAfterSeconds(args),
                !isLocalOnlyServer,
                new ServerStatsPrinter(new ConsolePrinter()),
                watchdogChannel);
        }

        static void LaunchNetFramework(SystemRunner runner,
            ProcessChannel watchdogChannel,
            LoaderArguments sargs, bool isLocalOnlyServer)
        {
            if (sargs.RunTrayIcon)
            {
                LaunchTrayApp(runner, GetCommFilePath(sargs), watchdogChannel);
                return;
            }

            if (sargs.RunAsDaemon)
            {
                LaunchUnixDaemon(runner, sargs.Exists("--listen-after-start"), watchdogChannel);
                return;
            }

            if (sargs.RunAsService)
            {
                LaunchService(runner, watchdogChannel);
                return;
            }

            if (sargs.RunOnSmokeTestMode)
            {
                LaunchSmokeTestMode(runner,
                    sargs.GetArgumentValue("--commfile"),
                    sargs.GetArgumentValue("--stopfile"));
                return;
            }

            LaunchConsole(
                runner,
                GetCommFilePath(sargs),
                GetPidFolderPathForTesting(sargs),
                GetDieAfterSeconds(sargs),
                !isLocalOnlyServer,
                new ServerStatsPrinter(new ConsolePrinter()),
                watchdogChannel);
        }

        static void CheckAllowedReducedModes(LoaderArguments sargs)
        {
            if (sargs.RunAsDaemon)
                return;

            if (sargs.RunAsService || sargs.RunOnSmokeTestMode || sargs.RunTrayIcon)
                throw new NotSupportedException(
                    "only console and daemon mode are allowed in reduced build");
        }

        /// <summary>
        /// True when at least one of the three storage flags is present.
        /// </summary>
        static bool AreStorageParametersPresent(LoaderArguments sargs)
        {
            return sargs.Exists("--dbpath")
                || sargs.Exists("--dbprefix")
                || sargs.Exists("--dbsuffix");
        }

        /// <summary>
        /// Returns an empty string when --commfile is absent, and DeleteCommunicationSyncFile
        /// treats an empty string as nothing to delete.
        /// </summary>
        static string GetCommFilePath(LoaderArguments sargs)
        {
            if (!sargs.Exists("--commfile"))
                return string.Empty;

            return sargs.GetArgumentValue("--commfile");
        }

        /// <summary>
        /// Returns an empty string when --pidpath is absent, which makes SafeWritePidOnPath skip
        /// writing.
        /// </summary>
        static string GetPidFolderPathForTesting(LoaderArguments sargs)
        {
            if (!sargs.Exists("--pidpath"))
                return string.Empty;

            return sargs.GetArgumentValue("--pidpath");
        }

        /// <summary>
        /// Returns -1 when the flag is absent or not an integer. For example, --dieaftersecs=30
        /// gives 30, and --dieaftersecs=abc gives -1. LaunchConsole treats any value of 0 or less
        /// as no time limit.
        /// </summary>
        static int GetDieAfterSeconds(LoaderArguments sargs)
        {
            if (!sargs.Exists("--dieaftersecs"))
                return -1;

            int dieAfterSeconds;
            if (int.TryParse(sargs.GetArgumentValue("--dieaftersecs"), out dieAfterSeconds))
                return dieAfterSeconds;

            return -1;
        }

        static void InitAuditLog()
        {
            Codice.Audit.Log.Initialize();
        }

        /// <summary>
        /// Startup errors from service mode are reported through ServiceHandler.NotifyMessage and
        /// are not rethrown, so Run goes on to its shutdown steps afterwards.
        /// </summary>
        static void LaunchService(SystemRunner runner, ProcessChannel watchdogChannel)
        {
            try
            {
                ServiceHandler.LaunchService(runner, SERVICE_NAME, watchdogChannel);
            }
            catch (Exception e)
            {
                ServiceHandler.NotifyMessage(
                    e.Message, "Error");
            }
        }

        /// <summary>
        /// Same error handling as service mode, and the error is also logged as fatal with its
        /// stack trace at debug level.
        /// </summary>
        static void LaunchUnixDaemon(SystemRunner runner, bool bListenAfterStart, ProcessChannel watchdogChannel)
        {
            try
            {
                Daemon.Daemon.LaunchUnixDaemon(
                    runner, PLASTICD_LOCK_FILE, bListenAfterStart, watchdogChannel);
            }
            catch (Exception e)
            {
                ServiceHandler.NotifyMessage(
                    e.Message, "Error");
                log.Fatal(e.Message);
                log.Debug(e.StackTrace);
            }
        }

        static void LaunchTrayApp(SystemRunner runner, string commFile, ProcessChannel watchdogChannel)
        {
            try
            {
                // The tray launcher's Stop method is given as the runner's stop callback, so a
                // stop request from the runner ends TrayAppLauncher.Run.
                runner.Init(
                    false,
                    TrayAppLauncher.Stop,
                    watchdogChannel);

                // The communication file is deleted only after Init has returned, so its removal
                // comes after initialization.
                DeleteCommunicationSyncFile(commFile);

                TrayAppLauncher.Run();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                log.Debug(e.Message + "\n" + e.StackTrace);
                log.Fatal(e.Message);
                Environment.Exit(1);
            }
            finally
            {
                // CleanUp runs whether the tray loop ends normally or with an error.
                runner.CleanUp();
            }
        }

        /// <summary>
        /// Keeps the server running until an external stop file appears. A stop file left over from
        /// an earlier run is deleted first, so it cannot end the test straight away. The runner
        /// gets no stop callback or watchdog channel, and the stop file is polled every 500 ms.
        /// </summary>
        static void LaunchSmokeTestMode(ISystemRunner runner, string commFile, string stopFile)
        {
            try
            {
                // Without a stop file name the loop below could never end, so the process exits
                // with code 1 instead.
                if (stopFile == null || stopFile == string.Empty)
                {
                    Console.WriteLine(
                        "Missing argument \"--stopfile=fileName\" SmokeTest mode.");
                    Environment.Exit(1);
                }

                if (File.Exists(stopFile))
                    File.Delete(stopFile);

                runner.Init(
                    false,
                    null,
                    null);

                DeleteCommunicationSyncFile(commFile);

                do
                {
                    Thread.Sleep(500);
                }
                while (!File.Exists(stopFile));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                log.Debug(e.Message + "\n" + e.StackTrace);
                log.Fatal(e.Message);
                Environment.Exit(1);
            }
            finally
            {
                // The stop file that ended the loop is removed. A failed delete is only printed,
                // so that CleanUp still runs.
                if (File.Exists(stopFile))
                {
                    try
                    {
                        File.Delete(stopFile);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Unable to delete test stop/sync file: {0}",
                            e.Message);
                    }
                }

                runner.CleanUp();
            }
        }

        /// <summary>
        /// Interactive console mode. It writes the PID file, initializes the runner, then either
        /// sleeps for dieAfterSeconds or reads commands until a stop request, an exit command or an
        /// empty line. CleanUp always runs in the finally block, including after the timed sleep
        /// returns.
        /// </summary>
        static void LaunchConsole(
            ISystemRunner runner, string commFile, string pidPath,
            int dieAfterSeconds, bool bIsWebAdminAllowed, ServerStatsPrinter printer,
            ProcessChannel watchdogChannel)
        {
            // Runs outside the try block; SafeWritePidOnPath catches its own errors, so a failed
            // PID write never stops the console from starting.
            SafeWritePidOnPath(pidPath);

            try
            {
                bool bEndLoop = false;

                // The stop callback sets the local flag captured by the lambda, and the polling
                // loop below checks that flag every 100 ms.
                runner.Init(
                    false,
                    () => { bEndLoop = true; },
                    watchdogChannel);

                DeleteCommunicationSyncFile(commFile);

                // For example, a dieAfterSeconds of 30 sleeps 30000 ms without reading any
                // commands and then returns, which triggers CleanUp.
                if (dieAfterSeconds > 0)
                {
                    Thread.Sleep(dieAfterSeconds * 1000);
                    return;
                }

                bool bExitLoop;
                string code;

                while (true)
                {
                    // Polls instead of calling ReadLine directly, so a stop request can end the
                    // loop even while no input arrives. At end of redirected input, Peek returns
                    // -1 and the loop keeps waiting until the runner asks to stop.
                    while (!HasInput() && !bEndLoop)
                        Thread.Sleep(100);

                    if (bEndLoop)
                        break;

                    code = Console.ReadLine();
                    // A null line becomes empty. After trimming, a line holding only whitespace is
                    // also empty, and an empty line ends the console loop after ProcessCommand has
                    // ignored it.
                    code = (code != null) ? code.Trim() : string.Empty;

                    ProcessCommand(code, bIsWebAdminAllowed, printer, out bExitLoop);

                    if (bExitLoop || code == string.Empty)
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                log.Debug(e.Message + "\n" + e.StackTrace);
                log.Fatal(e.Message);
                Environment.Exit(1);
            }
            finally
            {
                runner.CleanUp();
            }
        }

        /// <summary>
        /// Console.KeyAvailable throws when input is redirected, so redirected input is checked
        /// with Peek instead.
        /// </summary>
        static bool HasInput()
        {
            if (Console.IsInputRedirected)
                return Console.In.Peek() != -1;

            return Console.KeyAvailable;
        }

        /// <summary>
        /// Deleting this file tells whoever created it that startup has completed. A missing or
        /// empty path is skipped, and a failed delete is printed without being thrown.
        /// </summary>
        static void DeleteCommunicationSyncFile(string commFile)
        {
            if (string.IsNullOrEmpty(commFile))
                return;

            if (!File.Exists(commFile))
                return;

            try
            {
                File.Delete(commFile);
            }
            catch (Exception e)
            {
                Console.WriteLine("Unable to delete test start/sync file [{0}]: {1}",
                    commFile, e.Message);
            }
        }

        /// <summary>
        /// Writes a file named after the current process ID, containing that ID, into pidPath, and
        /// creates the directory if needed. For example, PID 4242 produces the file pidPath/4242
        /// holding "4242". A file of the same name is replaced, and any failure is only logged as a
        /// warning.
        /// </summary>
        static void SafeWritePidOnPath(string pidPath)
        {
            if (string.IsNullOrWhiteSpace(pidPath))
                return;

            try
            {
                if (!Directory.Exists(pidPath))
                    Directory.CreateDirectory(pidPath);

                string pid = Process.GetCurrentProcess().Id.ToString();

                string pidFilePath = Path.Combine(pidPath, pid);

                if (File.Exists(pidFilePath))
                    File.Delete(pidFilePath);

                using (StreamWriter writer = new StreamWriter(pidFilePath))
                {
                    writer.WriteLine(pid);
                }
            }
            catch (Exception e)
            {
                log.WarnFormat("An error occurred writing the pid file: {0}", e.Message);
            }
        }

        /// <summary>
        /// Routes a trimmed console line to its action. The "perf " and "cleanperf " prefixes are
        /// checked first because they carry an argument. "perfcounters" has no space after "perf"
        /// and so falls through to the switch. Only the first token selects a command, with exact,
        /// case-sensitive matching, and unknown commands are silently ignored. bExitLoop is set
        /// only by "shutdown".
        /// </summary>
        static void ProcessCommand(string code, bool bIsWebAdminAllowed,
            ServerStatsPrinter printer, out bool bExitLoop)
        {
            bExitLoop = false;
            string counter = GetCounter(code, "perf ");

            if (counter != null)
            {
                PrintPerfCounter(counter);
                return;
            }

            counter = GetCounter(code, "cleanperf ");

            if (counter != null)
            {
                CleanPerfCounter(counter);
                return;
            }

            string[] tokens = code.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            if (tokens == null || tokens.Length == 0)
                return;

            // A bare "perf" without a counter name matches no case and does nothing.
            switch (tokens[0])
            {
                case "help":
                    PrintHelp();
                    break;

                case "gcinfo":
                    printer.PrintGCUsage();
                    break;

                case "procinfo":
                    printer.PrintProcessInfo();
                    break;

                case "gc":
                    CallGC();
                    break;

                case "collect":
                    CallCollectMemory();
                    break;

                case "stats":
                    printer.PrintUserStats();
                    break;

                case "cleancaches":
                    CacheManager.ClearAllOrganizations();
                    break;

                case "showcaches":
                    printer.PrintCaches();
                    break;

                case "perfcounters":
                    PrintPerfCounters();
                    break;

                case "savetreecache":
                    SaveTreeCaches();
                    break;

                case "loadtreecache":
                    LoadTreeCaches();
                    break;

                case "showmethodlist":
                    printer.PrintMethodCalls();
                    break;

                case "conns":
                    printer.PrintConnections();
                    break;

                case "validatetreecache":
                case "vtc":
                    ValidateTreeCaches();
                    break;

                case "netpause":
                    NetworkPause();
                    break;

                case "netrestart":
                    NetworkRestart();
                    break;

                case "cleanjet":
                    CleanFs();
                    break;

                case "startwebadmin":
                    // Web admin commands are ignored on local-only servers. Start passes true for
                    // the web admin flag and false for Cloud2, whatever the boot-time settings
                    // were.
                    if (!bIsWebAdminAllowed)
                        break;

                    WebServer.Start(ServerConf.Get().GetWebAdminToolPort(), true, false);
                    break;

                case "stopwebadmin":
                    if (!bIsWebAdminAllowed)
                        break;
                    WebServer.Shutdown();
                    break;

                case "reloadusers":
                    SecurityFactory.GetUser().ReloadGroupInfo();
                    break;

                case "createorganization":
                    // The full token array is passed on, so the organization name, ID and owner
                    // are read from tokens 1 to 3.
                    TryCreateOrganization(tokens);
                    break;

                case "shutdown":
                    // Shutdown blocks until no calls are running; the exit flag then breaks the
                    // console loop and CleanUp runs.
                    Shutdown();
                    bExitLoop = true;
                    break;
            }
        }

        /// <summary>
        /// Returns the trimmed remainder after the prefix, or null when code does not start with
        /// it. The comparison is case-sensitive: "perf  remoting " gives "remoting", and "perf "
        /// followed by nothing gives an empty string, which then matches no counter.
        /// </summary>
        static string GetCounter(string code, string perfKey)
        {
            if (!code.StartsWith(perfKey))
                return null;

            return code.Substring(perfKey.Length).Trim();
        }

        /// <summary>
        /// An unknown counter name prints an error and leaves all counters unchanged.
        /// </summary>
        static void CleanPerfCounter(string counter)
        {
            IPerformanceCounter pf = PerformanceCounters.Get().Find(counter);

            if (pf == null)
            {
                Console.WriteLine("You entered a wrong perf counter");
                return;
            }

            pf.Clean();
        }

        static void PrintPerfCounter(string counter)
        {
            IPerformanceCounter pf = PerformanceCounters.Get().Find(counter);

            if (pf == null)
            {
                Console.WriteLine("You entered a wrong perf counter");
                return;
            }

            Console.WriteLine(pf.Print());
        }

        static void PrintPerfCounters()
        {
            Console.WriteLine("Available performance counters:");
            Console.WriteLine("===============================");
            foreach (string counter in PerformanceCounters.Get().List())
            {
                Console.WriteLine(counter);
            }
        }

        /// <summary>
        /// ExecuteActionForAllOrganizations calls the per-organization method once for each
        /// organization. An empty organization name is printed without the organization suffix.
        /// </summary>
        static void SaveTreeCaches()
        {
            OrganizationContext.ExecuteActionForAllOrganizations(SaveOrganizationTreeCaches);
        }

        static void SaveOrganizationTreeCaches(string organization)
        {
            // Each tree cache returned by the datalayer is treated as storable and saved in turn,
            // with one line printed per cache.
            IList<IBaseCache> treeCaches = Codice.CM.Data.Datalayer.GetTreeCaches();
            foreach (IBaseCache treeCache in treeCaches)
            {
                ((IStorableCache)treeCache).Save();
                if (string.IsNullOrEmpty(organization))
                    Console.WriteLine("Saved {0}", treeCache.GetName());
                else
                    Console.WriteLine("Saved {0} for organization {1}", treeCache.GetName(), organization);
            }
        }

        static void LoadTreeCaches()
        {
            OrganizationContext.ExecuteActionForAllOrganizations(LoadOrganizationTreeCaches);
        }

        /// <summary>
        /// Loads every storable tree cache for the current organization, printing one line per
        /// cache.
        /// </summary>
        static void LoadOrganizationTreeCaches(string organization)
        {
            IList<IBaseCache> treeCaches = Codice.CM.Data.Datalayer.GetTreeCaches();
            foreach (IStorableCache treeCache in treeCaches)
            {
                treeCache.LoadAll();
                if (string.IsNullOrEmpty(organization))
                    Console.WriteLine("Loaded tree cache");
                else
                    Console.WriteLine("Loaded tree cache for organization {0}", organization);
            }
        }

        /// <summary>
        /// Forces a collection, waits for finalizers, and then reads the heap size without another
        /// collection. For example, 52428800 bytes prints as 50.00 Mb.
        /// </summary>
        static void CallCollectMemory()
        {
            Console.Write("Garbage collecting... ");
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            Console.WriteLine("{0:0,0.00} Mb", System.GC.GetTotalMemory(false) / 1024f / 1024f);
        }

        /// <summary>
        /// Unlike CallCollectMemory, this relies on GetTotalMemory(true), which lets the runtime
        /// collect before it measures, and does not wait for finalizers.
        /// </summary>
        static void CallGC()
        {
            Console.Write("Garbage collecting... ");
            Console.WriteLine("{0:0,0.00} Mb", System.GC.GetTotalMemory(true) / 1024f / 1024f);
        }

        static void ValidateTreeCaches()
        {
            OrganizationContext.ExecuteActionForAllOrganizations(ValidaOrganizationTreeCaches);
        }

        static void NetworkPause()
        {
            NetworkControl.PauseNetwork();
        }

        static void NetworkRestart()
        {
            NetworkControl.RestartNetwork();
        }

        /// <summary>
        /// Stops accepting new connections and then polls the running method calls every 3 seconds,
        /// printing the pending count each time, until none are left. The server itself is not
        /// stopped here; the caller ends the console loop afterwards.
        /// </summary>
        static void Shutdown()
        {
            Console.Write("Stopping accepting new connections ...");

            NetworkControl.PauseAccept();

            Console.WriteLine("OK");

            Console.WriteLine("");
            List<PlasticMethodCall> waitFor = CallLog.GetRunningMethodCalls();

            if (waitFor.Count > 0)
                Console.WriteLine("Waiting for current calls to finish...");

            while (waitFor.Count > 0)
            {
                Console.WriteLine("\t{0} pending calls", waitFor.Count);
                Thread.Sleep(3000);
                waitFor = CallLog.GetRunningMethodCalls();
            }

            Console.WriteLine("No more requests in process, closing");
        }

        /// <summary>
        /// Storage cleaning runs between a network pause and restart, so no connections are being
        /// served while the files are cleaned.
        /// </summary>
        static void CleanFs()
        {
            NetworkPause();

            Codice.CM.Data.StorageCleaner.CleanDatalayerFs();

            NetworkRestart();
        }

        static void ValidaOrganizationTreeCaches(string organization)
        {
            if (!string.IsNullOrEmpty(organization))
                Console.WriteLine("Validating organization: {0}", organization);

            // Validation output is written straight to the console for the organization currently
            // selected by ExecuteActionForAllOrganizations.
            Codice.CM.Data.Datalayer.ValidateOrganizationTreeCaches(Console.Out);
        }

        /// <summary>
        /// Expects exactly four tokens with a numeric ID. For example, "createorganization teamA 12
        /// admin" creates teamA with ID 12 and owner admin, while "-1" or a missing owner prints
        /// the usage line. Creation errors are printed, not thrown, so the console keeps running.
        /// </summary>
        static void TryCreateOrganization(string[] consoleArgs)
        {
            uint orgId;

            if (consoleArgs.Length != 4 || !uint.TryParse(consoleArgs[2], out orgId))
            {
                Console.WriteLine("FAILED. Usage: createorganization <NAME> <ID> <OWNER>");
                return;
            }

            string orgName = consoleArgs[1];
            string orgOwner = consoleArgs[3];

            try
            {
                CreateOrganization.WithId(orgId, orgName, orgOwner);

                Console.WriteLine("Organization '{0}' with id {1}, owner '{2}' " +
                                  "created successfully", orgName, orgId, orgOwner);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        static void PrintHelp()
        {
            Console.WriteLine(
                "Plastic SCM console\n" +
                "\t'showmethodlist' shows active requests\n" +
                "\t'conns' shows all network connections\n" +
                "\t'gcinfo' shows info about garbage collection\n" +
                "\t'gc' runs garbage collector\n" +
                "\t'stats' shows network stats\n" +
                "\t'cleancaches' cleans all caches\n" +
                "\t'showcaches' shows info about all caches\n" +
                "\t'collect' runs GC.Collect\n" +
                "\t'procinfo' shows process info\n" +
                "\t'perfcounters' shows the available perf counters\n" +
                "\t'perf <counter>' shows one perf counter\n" +
                "\t'cleanperf <counter>' cleans a perf counter\n" +
                "\t'savetreecache' saves all the currently loaded trees\n" +
                "\t'loadtreecache' loads all the currently stored trees\n" +
                "\t'validatetreecache' checks the consistency of the caches trees\n" +
                "\t'netpause' pauses the network connections - current connections are broken and new ones rejected\n" +
                "\t'netrestart' restarts the network connections\n" +
                "\t'cleanjet' cleans Jet files\n" +
                "\t'startwebadmin' starts server admin web interface\n" +
                "\t'stopwebadmin' shuts down server admin web interface\n" +
                "\t'shutdown' performs a controlled stop, first stops accepting new requests, " +
                "then waits for all requests to finish\n" +
                "\t'reloadusers' reload known users, groups and relationships between then\n" +
                "\t'createorganization <org_name> <org_id> <org_owner>' creates a new organization " +
                "with specified required parameters.");
        }

        /// <summary>
        /// Any exception while reading the language from configuration falls back to an empty
        /// language string, so localization always gets initialized.
        /// </summary>
        static void InitLocalization()
        {
            string lang = null;
            try
            {
                lang = ServerConf.Get().GetLanguage();
            }
            catch
            {
                lang = string.Empty;
            }

            Localization.Init(lang);
        }

        internal static void PrintUsage()
        {
            Console.WriteLine(LoaderLocalization.GetString(
                LoaderLocalization.Name.UsageLoader));
        }

        /// <summary>
        /// Returns null when the arguments are null or --nodename is absent, in which case logging
        /// receives no forced node name.
        /// </summary>
        static string GetNodeNameArgValue(LoaderArguments sargs)
        {
            if (sargs == null)
                return null;

            if (!sargs.Exists("--nodename"))
                return null;

            return sargs.GetArgumentValue("--nodename");
        }

        /// <summary>
        /// The default log configuration file is set first. --logconf, when given, is passed as the
        /// configuration to use, and the CLI node name is forced in both branches. Main-thread
        /// logging is initialized only after that configuration is in place.
        /// </summary>
        static void ConfigureLogging(LoaderArguments sargs, string defaultFile, string cliNodeName)
        {
            LoggerSetup.SetLogConfFile(defaultFile);

            if (sargs.Exists("--logconf"))
            {
                LoggerSetup.ConfigureLoggingForceNodeName(
                    sargs.GetArgumentValue("--logconf"), cliNodeName);
            }
            else
            {
                LoggerSetup.ConfigureLoggingForceNodeName(null, cliNodeName);
            }

            LoggerSetup.InitLogForMainThread();
        }

        /// <summary>
        /// The value is in milliseconds, so --sleep=2000 waits two seconds. A non-numeric value
        /// throws, and Main turns that into exit code 1.
        /// </summary>
        static void SleepFromArgument(LoaderArguments sargs)
        {
            if (!sargs.Exists("--sleep"))
                return;

            int sleepMs = int.Parse(sargs.GetArgumentValue("--sleep"));
            Thread.Sleep(sleepMs);
        }

        /// <summary>
        /// Only the file paths given on the command line are set on ConfigFiles; the rest keep its
        /// defaults. The time taken to initialize ServerConf is logged in milliseconds.
        /// </summary>
        internal static void InitConfiguration(LoaderArguments sargs)
        {
            ConfigFiles configFiles = new ConfigFiles();

            if (sargs.Exists("--remotingfile"))
                configFiles.RemotingConfigFile = sargs.GetArgumentValue("--remotingfile");

            if (sargs.Exists("--configfile"))
                configFiles.ServerConfigFile = sargs.GetArgumentValue("--configfile");

            if (sargs.Exists("--dbconffile"))
                configFiles.DbConfFile = sargs.GetArgumentValue("--dbconffile");

            if (sargs.Exists("--fsconffile"))
                configFiles.FsConfFile = sargs.GetArgumentValue("--fsconffile");

            int start = Environment.TickCount;
            ServerConf.Initialize(configFiles);
            LogManager.GetLogger("ServerConf").InfoFormat(
                "Initialize from ConfigFiles {0} ms", Environment.TickCount - start);
        }

        static void ConfigureSecurityProtocol()
        {
            // The |= keeps any protocols already enabled and adds TLS 1.0, 1.1 and 1.2 on top of
            // them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12
                                                |  SecurityProtocolType.Tls
                                                |  SecurityProtocolType.Tls11;
        }

        /// <summary>
        /// Chooses the Windows or other-OS capability from the platform and throws INVALID_OS when
        /// the current edition lacks it.
        /// </summary>
        static void CheckOSIsAllowed()
        {
            EnumEditionCapabilities capability =
                ServerArguments.IsWindows() ?
                    EnumEditionCapabilities.Windows :
                    EnumEditionCapabilities.OtherOS;

            if (EditionManager.Get().CheckCapability(capability))
                return;

            throw new CmException("INVALID_OS");
        }

        /// <summary>
        /// Returns -1 for a missing or non-integer port and prints a localized error only in the
        /// non-integer case. For example, "8087" gives 8087, and "80a" prints the message and gives
        /// -1.
        /// </summary>
        static int GetPortFromArgument(string arg)
        {
            if (string.IsNullOrEmpty(arg))
                return -1;

            try
            {
                return int.Parse(arg);
            }
            catch (Exception)
            {
                Console.WriteLine(LoaderLocalization.GetString(
                    LoaderLocalization.Name.InvalidPortFormat));
                return -1;
            }
        }

        /// <summary>
        /// Replaces the organization source with the file's lines only when the file exists.
        /// </summary>
        private static void SetOrganizationsProviderFromFile(string file)
        {
            if (!File.Exists(file))
                return;

            OrganizationContext.SetOrganizationsProvider(new FileOrganizationProvider(file));
        }

        /// <summary>
        /// Adapts the stats printer to the console, using composite formatting with the supplied
        /// arguments.
        /// </summary>
        class ConsolePrinter : IPrinter
        {
            public void Print(string output, params object[] args)
            {
                Console.WriteLine(output, args);
            }
        }

        /// <summary>
        /// Reads the file once at construction and treats every line as one organization name,
        /// blank lines included; later edits to the file are not seen.
        /// </summary>
        class FileOrganizationProvider : OrganizationContext.IOrganizationsProvider
        {
            List<string> mOrganizations;

            internal FileOrganizationProvider(string file)
            {
                mOrganizations = new List<string>(File.ReadAllLines(file));
            }

            IList<string> OrganizationContext.IOrganizationsProvider.GetOrganizations()
            {
                // Returns the same list instance on every call.
                return mOrganizations;
            }
        }

        /// <summary>
        /// Lets SystemRunner trigger a datalayer reload through its reconfigure interface.
        /// </summary>
        class DatalayerControl : SystemRunner.IDatalayerControl
        {
            void SystemRunner.IDatalayerControl.Reconfigure()
            {
                Codice.CM.Data.Datalayer.Reload();
            }
        }

        /// <summary>
        /// Lets SystemRunner trigger a license reload through its license control interface.
        /// </summary>
        class LicenseControl : SystemRunner.ILicenseControl
        {
            void SystemRunner.ILicenseControl.ReloadLicense()
            {
                LicenseManagerFactory.Get().Reload();
            }
        }

        /// <summary>
        /// Service name used both when managing the service registration in Main and when launching
        /// in service mode.
        /// </summary>
        public static string SERVICE_NAME = "Plastic Server 6";

        /// <summary>
        /// Lock file handed to the daemon launcher in daemon mode.
        /// </summary>
        const string PLASTICD_LOCK_FILE = "/tmp/plasticd5.exe.lock";
        /// <summary>
        /// Default logging configuration file set before any --logconf override.
        /// </summary>
        const string LOADER_LOG_DEFAULT_FILE = "loader.log.conf";
        /// <summary>
        /// Logger shared by all loader methods, including Main's fatal error path.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger("Daemon");
    }
}
