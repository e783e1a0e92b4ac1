/*
 * Entry point of the cache server process: the static Run answers the "location" query, handles
 * service-management arguments, and sets up localization, logging and certificate checking.
 * Otherwise it hands the parsed arguments to the instance Run. That method resolves the cache
 * directory, buffer pool size, thread cap and size limit from plasticcached.conf and the command
 * line, and builds a CacheSystemRunner. It then starts the runner as a Unix daemon, as a service,
 * or under an interactive console loop that cleans the runner up when it ends.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Linq;

using PlasticPipe.Certificates;
using Codice.LogWrapper;
using Codice.Utils.Buffers;
using System.Net.Security;
using PlasticPipe.Server;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

using Codice.CM.Server;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Daemon;

namespace Codice.CM.PlasticCacheServer
{
    public class PlasticCacheServerApp
    {
        public static int Run(string[] args)
        {
            // The "location" query is answered before logging or localization are set up, so it
            // only prints the executable path and exits with 0.
            if (args.Length != 0 &&
                args[0] == "location")
            {
                Console.WriteLine(GetLocation());
                return 0;
            }

            InitLocalization();

            LoggerSetup.SetLogConfFile("plasticcached.log.conf");
            LoggerSetup.ConfigureLogging(null);

            CertificateUi.RegisterHandler(
                new WhitelistServerCertificateChecker());

            try
            {
                int res = 1;
                // ManageService returns true when the arguments were a service command it handled;
                // res then carries the exit code, which starts at 1.
                if (ServiceHandler.ManageService(
                    SERVICE_NAME,
                    Assembly.GetExecutingAssembly().Location,
                    args,
                    ref res))
                {
                    return res;
                }

                ServerArguments sArgs = new ServerArguments(args);

                var app = new PlasticCacheServerApp();
                app.Run(sArgs);
            }
            catch (Exception ex)
            {
                // Any failure during startup or the run is logged and ends the process with exit
                // code 1 instead of returning.
                mLog.Fatal(ex.Message);
                mLog.Debug(ex.Message + "\n" + ex.StackTrace);

                Environment.Exit(1);
            }

            return 0;
        }

        internal void Run(ServerArguments sargs)
        {
            if (sargs.ShowHelp)
            {
                PrintUsage();
                return;
            }

            if (!ServerArguments.IsWindows())
                ProcessNameSetter.SetProcessName("plasticcached");

            string cachePath = Path.Combine(ServerPath.Get(), "plasticcached.conf");
            string proxyData = Path.Combine(ServerPath.Get(), "cache");

            // The default is four buffers per logical processor, e.g. 8 processors give 32; a
            // configuration file, when present, replaces it.
            int bufferpoolsize = Environment.ProcessorCount * 4;

            float maxCacheSizeInGb = 0;

            if (File.Exists(cachePath)) //load the cache path from conf
            {
                PlasticCacheConf conf = PlasticCacheConf.Load(cachePath);

                proxyData = conf.CachePath;

                // Configured sizes below 10, including zero and negative ones, are raised to 10
                // before use.
                if (conf.BufferPoolSize < 10)
                    conf.BufferPoolSize = 10;

                if (conf.BufferPoolSize > 0)
                {
                    bufferpoolsize = conf.BufferPoolSize;
                    mLog.DebugFormat("Buffer pool size from {0} is {1}",
                        cachePath, bufferpoolsize);
                }

                mLog.DebugFormat("Cache path loaded from {0} is [{1}]",
                    cachePath, proxyData);

                // A MaxThreads of -1 or below leaves the worker pool's own limit in place.
                if (conf.MaxThreads > -1)
                    WorkerThreadPool.Get().SetMaxThreads(conf.MaxThreads);

                // Without a configuration file the limit stays 0 and reaches the runner as 0
                // bytes.
                maxCacheSizeInGb = conf.MaxCacheSizeInGb;
            }

            // The cache directory is taken from --cachepath first, then from the configuration
            // file, then from the "cache" folder under the server path.
            if (sargs.Exists("--cachepath")) //if cachepath exists override the one from conf
            {
                proxyData = sargs.GetArgumentValue("--cachepath");
                mLog.DebugFormat("Cache path loaded from --cachepath is {0}",
                    proxyData);
            }

            var lru = new ProxyLeastRecentlyUsed();

            // A relative path is resolved against the current directory here, so everything built
            // below sees an absolute path.
            proxyData = Path.GetFullPath(proxyData);

            // There is a single size class: bufferpoolsize buffers of 8388608 bytes (8 MiB) each.
            var poolSizes = new Dictionary<int, int>(1);
            poolSizes[8388608] = bufferpoolsize;
            FlexibleBufferPool.InitShared(FlexibleBufferPool.BuildPool(
                8388608, // Max bytes per returned buffer
                8388608, // Total cache size
                poolSizes,
                null));

            // Gigabytes are converted to bytes in float arithmetic, e.g. 1.5 becomes 1.5 * 1024 *
            // 1024 * 1024 = 1610612736.
            var runner = new CacheSystemRunner(
                Path.Combine(ServerPath.Get(), "plasticcached.remoting.conf"),
                Path.Combine(ServerPath.Get(), "plasticcached.network.conf"),
                proxyData,
                lru,
                (ulong)(maxCacheSizeInGb * 1024 * 1024 * 1024));

            // Daemon mode takes priority over service mode; with neither flag the server runs in
            // the console.
            if (sargs.RunAsDaemon)
                LaunchUnixDaemon(runner, sargs.Exists("--listen-after-start"));
            else if (sargs.RunAsService)
                LaunchService(runner);
            else
                LaunchConsole(runner);

            mLog.Debug("System finished");
        }

        /// <summary>
        /// Failures launching the service are reported through NotifyMessage instead of being
        /// rethrown.
        /// </summary>
        void LaunchService(Codice.CM.Server.ISystemRunner runner)
        {
            try
            {
                ServiceHandler.LaunchService(runner, SERVICE_NAME, null);
            }
            catch (Exception e)
            {
                ServiceHandler.NotifyMessage(e.Message, "Error");
            }
        }

        /// <summary>
        /// Daemon mode uses the fixed lock file path; launch failures are reported through
        /// NotifyMessage instead of being rethrown.
        /// </summary>
        void LaunchUnixDaemon(ISystemRunner runner, bool bListenAfterStart)
        {
            try
            {
                Daemon.Daemon.LaunchUnixDaemon(
                    runner,
                    PLASTICD_LOCK_FILE,
                    bListenAfterStart, null);
            }
            catch (Exception e)
            {
                ServiceHandler.NotifyMessage(e.Message, "Error");
            }
        }

        void LaunchConsole(Codice.CM.Server.ISystemRunner runner)
        {
            try
            {
                bool bEndLoop = false;

                // The callback captures the local bEndLoop, so when the runner signals its end the
                // loop exits on its next 100 ms poll.
                runner.Init(false, () => { bEndLoop = true; }, null);

                while (true)
                {
                    // The loop polls instead of blocking on ReadLine, so a stop signalled by the
                    // runner is noticed even while no input arrives.
                    if (!HasInput() && !bEndLoop)
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    if (bEndLoop)
                        break;

                    string input = Console.ReadLine();

                    // A null line (end of input) is treated like an empty one, which ends the loop
                    // below.
                    input = input == null ? string.Empty : input.Trim();

                    // Unrecognized commands are ignored and the loop keeps running.
                    switch (input)
                    {
                    case "gc":
                        Console.Write("Garbage collecting... ");
                        // GetTotalMemory(true) forces a collection before it reports the managed
                        // heap size in bytes.
                        Console.WriteLine(string.Format("{0}",
                                GC.GetTotalMemory(true)));
                        break;
                    case "stats":
                        Console.WriteLine(TransferStats.GetStats());
                        break;
                    case "shutdown":
                        bEndLoop = true;
                        break;
                    }

                    // An empty line stops the server just as "shutdown" does.
                    if (input == string.Empty || bEndLoop)
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                mLog.Debug(ex.Message + "\n" + ex.StackTrace);
                mLog.Fatal(ex.Message);
                Environment.Exit(1);
            }
            finally
            {
                // CleanUp runs on every exit from the loop, including the one triggered by the
                // runner's own callback.
                runner.CleanUp();
            }
        }

        /// <summary>
        /// An interactive console is checked with KeyAvailable, and redirected input is peeked.
        /// Peek returns -1 at the end of the stream, so after that the loop can only end through
        /// the runner's callback.
        /// </summary>
        static bool HasInput()
        {
            if (!Console.IsInputRedirected)
                return Console.KeyAvailable;

            return Console.In.Peek() != -1;
        }

        /// <summary>
        /// Any failure while reading the server configuration falls back to an empty language
        /// string instead of stopping startup.
        /// </summary>
        static void InitLocalization()
        {
            string lang = null;
            try
            {
                ServerConf.Initialize();

                lang = ServerConf.Get().GetLanguage();
            }
            catch
            {
                lang = string.Empty;
            }

            Codice.CM.Common.Localization.Init(
                lang);
        }

        static internal void PrintUsage()
        {
            Console.WriteLine(PlasticCachedLocalization.GetString(
                PlasticCachedLocalization.Name.UsagePlasticCached));
        }

        static string GetLocation()
        {
            return Assembly.GetExecutingAssembly().Location;
        }

        /// <summary>
        /// This lock file is used only in daemon mode.
        /// </summary>
        const string PLASTICD_LOCK_FILE = "/tmp/plasticcached.exe.lock";

        public static string SERVICE_NAME = "Plastic Proxy";

        static readonly ILog mLog = LogManager.GetLogger("Daemon");
    }
}
