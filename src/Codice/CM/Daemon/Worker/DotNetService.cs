/*
 * Runs the server under the generic .NET host, so it can be managed as a Windows service or a
 * systemd unit. Launch builds the host and blocks in Run until the host shuts down, then disposes
 * it. BuildHost removes the default logging providers and adds only the Windows event log on
 * Windows. It registers SystemRunnerWorker, plus GcCleanerWorker outside Windows.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using System.Runtime.InteropServices;

using Codice.CM.Server;
using Codice.CM.Server.WatchDog;
using Codice.LogWrapper;

namespace Codice.CM.Daemon.Worker
{
    public static class DotNetService
    {
        public static void Launch(ISystemRunner runner,
            string pidFile,
            bool shouldListenAfterStart,
            ProcessChannel watchdogChannel)
        {
            using (IHost host = BuildHost(runner, pidFile,
                shouldListenAfterStart, watchdogChannel))
            {
                host.Run();
            }
        }

        static IHost BuildHost(ISystemRunner runner, string pidFile,
            bool shouldListenAfterStart, ProcessChannel watchdogChannel)
        {
            return Host.CreateDefaultBuilder()
                   .ConfigureLogging(logging =>
                   {
                       logging.ClearProviders();
                       if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                           logging.AddEventLog();
                   })
                   .UseWindowsService()
                   .UseSystemd()
                   .ConfigureServices((hostContext, services) =>
                   {
                       // A factory is used because the worker needs the launch arguments as well
                       // as the host's IHostApplicationLifetime, which it uses to stop the
                       // application when the runner asks.
                       services.AddHostedService<SystemRunnerWorker>(provider => new
                           SystemRunnerWorker(provider.GetService<IHostApplicationLifetime>(),
                               runner, shouldListenAfterStart, pidFile, watchdogChannel));

                       if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                           services.AddHostedService<GcCleanerWorker>();
                   }).Build();
        }

        static readonly ILog mLog = LogManager.GetLogger("DotNetWorker");
    }
}
