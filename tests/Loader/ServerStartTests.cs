using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;
using Codice.CM.Server.UpProvider;


using Xunit;

namespace Tests.Loader
{
    /// <summary>
    /// The whole server started by LoaderApp.Main in console mode, on a Jet store in a temp folder
    /// and a TCP endpoint on 127.0.0.1. The test's own call turns on the code's testing licence.
    /// </summary>
    [Collection("ServerConf")]
    public class ServerStartTests
    {
        [Fact]
        public void ConsoleServerAnswersClientsConsoleAndShellAndStopsOnShutdown()
        {
            ServerConf.UnitTesting = true;

            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            int port = TestClient.GetFreePort();

            using (new ServerFolder())
            using (ConsoleScope console = new ConsoleScope())
            {
                ServerConfigData config = new ServerConfigData();
                config.Language = "en";
                config.WorkingMode = SEIDWorkingMode.UPWorkingMode.ToString();
                // The web admin host is one per process; the web admin tests own it.
                config.StartWebAdminTool = false;
                ServerConfigDataFile.Save(Path.Combine(folder, "server.conf"), config);
                File.WriteAllText(Path.Combine(folder, "jet.conf"),
                    "basepath=" + Path.Combine(folder, "jet") + Environment.NewLine);
                File.WriteAllText(ServerFolder.PathOf("network.conf"), string.Format(
                    "[{{\"Port\": {0}, \"BindTo\": \"127.0.0.1\"}}]", port));
                UserGroupManagement.CreateUser(new User("alice", "alicepwd"), ProviderConfiguration.GetUsersFile());

                int exitCode = -1;
                Thread server = new Thread(() => exitCode = LoaderApp.Main(new string[] {
                    "--console",
                    "--configfile=" + Path.Combine(folder, "server.conf"),
                    "--fsconffile=" + Path.Combine(folder, "jet.conf"),
                    "--dbconffile=" + Path.Combine(folder, "db.conf"),
                    "--remotingfile=" + Path.Combine(folder, "remoting.conf") }));
                server.Start();

                try
                {
                    TestClient.WaitUntilListening(port);

                    CmCallContext.Current.Set(CmCallContext.Create());
                    CmCallContext.Current.SetCredentials(new Credentials(
                        new SEID("alice", false), SEIDWorkingMode.UPWorkingMode));
                    IInfoHandler info = (IInfoHandler)TestClient.CreateProxy("InfoHandler", port);
                    TimeSpan difference = DateTime.UtcNow - new DateTime(info.GetUtcTimestamp(), DateTimeKind.Utc);
                    Assert.True(Math.Abs(difference.TotalMinutes) < 1, difference.ToString());

                    console.Feed(server, "stats");
                    Assert.True(console.WaitForOutput("USER STATS", 10000), console.Output);

                    string serverName = Environment.MachineName + ":" + port;
                    int shellExitCode = -1;
                    Thread shell = new Thread(() => shellExitCode = LoaderApp.Main(new string[] { "shell" }));
                    shell.Start();

                    // With other servers running on the machine the shell lists them and asks for one.
                    Regex listed = new Regex(@"(\d+)\. " + Regex.Escape(serverName) + @"\r?\n");
                    Assert.True(console.WaitForOutput(
                        output => output.Contains(serverName + ">") || listed.IsMatch(output), 30000), console.Output);
                    if (listed.IsMatch(console.Output))
                        console.Feed(shell, listed.Match(console.Output).Groups[1].Value);
                    console.Feed(shell, "gcinfo");
                    console.Feed(shell, "exit");

                    Assert.True(shell.Join(30000), console.Output);
                    Assert.Equal(0, shellExitCode);
                    Assert.Contains(serverName + ">", console.Output);
                }
                finally
                {
                    console.Feed(server, "shutdown");
                    Assert.True(server.Join(60000), console.Output);
                    ServerConf.UnitTesting = false;
                }

                Assert.Equal(0, exitCode);
                Assert.Contains("No more requests in process, closing", console.Output);
            }

            Directory.Delete(folder, true);
        }
    }
}
