/*
 * Starts the whole server on a thread of the test process through LoaderApp.Main and drives it
 * through four channels: console commands, a client proxy with user credentials, raw TCP
 * connections to its ports, and the shell subcommand started on a second thread. The server thread
 * is then ended with the shutdown command and its exit code checked. A second test runs the server
 * as a separate dotnet process and expects it to stop at the licence check. Both tests write
 * server.conf and jet.conf into a new temp folder and run inside a ServerFolder scope, which
 * clears the server folder's files for the test and restores them on dispose. The ServerConf
 * collection keeps xUnit from running these tests in parallel with the other classes that change
 * the same static configuration and files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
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
            // Set before the server thread starts, so Main sees it from the beginning; the finally
            // block sets it back to false.
            ServerConf.UnitTesting = true;

            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // One port for the plastic protocol endpoint and one for the web admin tool; both come
            // from the loopback listener trick in TestClient.GetFreePort.
            int port = TestClient.GetFreePort();
            int webPort = TestClient.GetFreePort();
            // The shell channels live in the temp folder; a folder of the test's own keeps the
            // shell from finding other servers running on the machine.
            string previousTmp = Environment.GetEnvironmentVariable("TMPDIR");
            // Changed before the server and the shell start, so both see the same folder; the
            // finally block restores the previous value, including null.
            Environment.SetEnvironmentVariable("TMPDIR", folder);

            // The ServerFolder constructor deletes network.conf, users.conf, groups.conf and the
            // licence files beside the server, so the files written below start from nothing;
            // ConsoleScope supplies Feed, Output and WaitForOutput, which the test uses to send
            // commands and read what was printed.
            using (new ServerFolder())
            using (ConsoleScope console = new ConsoleScope())
            {
                ServerConfigData config = new ServerConfigData();
                config.Language = "en";
                // User/password mode, which matches the alice credentials the client sends later.
                config.WorkingMode = SEIDWorkingMode.UPWorkingMode.ToString();
                config.WebAdminToolPort = webPort;
                ServerConfigDataFile.Save(Path.Combine(folder, "server.conf"), config);
                File.WriteAllText(Path.Combine(folder, "jet.conf"),
                    "basepath=" + Path.Combine(folder, "jet") + Environment.NewLine);
                File.WriteAllText(ServerFolder.PathOf("network.conf"), string.Format(
                    "[{{\"Port\": {0}, \"BindTo\": \"127.0.0.1\"}}]", port));
                // Alice is written to the users file before Main runs, so the server reads her at
                // startup.
                UserGroupManagement.CreateUser(new User("alice", "alicepwd"), ProviderConfiguration.GetUsersFile());

                int exitCode = -1;
                // Main in console mode keeps running until it is given shutdown, so it runs on its
                // own thread; exitCode is written by the lambda and read only after Join.
                Thread server = new Thread(() => exitCode = LoaderApp.Main(new string[] {
                    "--console",
                    "--configfile=" + Path.Combine(folder, "server.conf"),
                    "--fsconffile=" + Path.Combine(folder, "jet.conf"),
                    "--dbconffile=" + Path.Combine(folder, "db.conf"),
                    "--remotingfile=" + Path.Combine(folder, "remoting.conf") }));
                server.Start();

                try
                {
                    // Polls for up to 60 s; no proxy call is made before the endpoint accepts
                    // connections.
                    TestClient.WaitUntilListening(port);

                    // The proxy's invoker reads the credentials from this call context on every
                    // call, so they must be set before the first call.
                    CmCallContext.Current.Set(CmCallContext.Create());
                    CmCallContext.Current.SetCredentials(new Credentials(
                        new SEID("alice", false), SEIDWorkingMode.UPWorkingMode));
                    IInfoHandler info = (IInfoHandler)TestClient.CreateProxy("InfoHandler", port);
                    // The timestamp arrives as ticks; a difference under one minute either way
                    // passes.
                    TimeSpan difference = DateTime.UtcNow - new DateTime(info.GetUtcTimestamp(), DateTimeKind.Utc);
                    Assert.True(Math.Abs(difference.TotalMinutes) < 1, difference.ToString());

                    // The web admin stops and serves again.
                    TestClient.WaitUntilListening(webPort);
                    // StopsListening returns true only once connections to the web port are
                    // refused, and WaitUntilListening then requires the port to accept again after
                    // startwebadmin.
                    console.Feed(server, "stopwebadmin");
                    Assert.True(StopsListening(webPort), console.Output);
                    console.Feed(server, "startwebadmin");
                    TestClient.WaitUntilListening(webPort);

                    console.Feed(server, "stats");
                    Assert.True(console.WaitForOutput("USER STATS", 10000), console.Output);

                    // The commands that print their work. The groups are read once and again on
                    // reloadusers; a paused network closes new connections until cleanjet restarts it.
                    ISecurityHandler security = (ISecurityHandler)TestClient.CreateProxy("SecurityHandler", port);
                    // Checked before devs is added to the groups file, so the later Assert.Single
                    // shows the running server read the file again.
                    Assert.Empty(security.GetGroups("devs"));
                    UserGroupManagement.CreateGroup(new Group("devs"), ProviderConfiguration.GetGroupsFile());
                    // The whole batch is fed at once; netpause comes last so the other commands
                    // print their output while the network still serves.
                    foreach (string command in new string[] { "help", "gcinfo", "procinfo", "gc", "collect",
                        "showcaches", "perfcounters", "perf none", "showmethodlist", "conns", "reloadusers", "netpause" })
                        console.Feed(server, command);
                    // Fed a second time so that GC-Gen0 appears twice in the output: text holding
                    // it twice splits into three pieces, which shows this second gcinfo has run.
                    console.Feed(server, "gcinfo");
                    Assert.True(console.WaitForOutput(o => o.Split("GC-Gen0").Length == 3, 10000), console.Output);
                    // After netpause a connection is opened and then closed by the server, so Read
                    // returns 0; the five-second ReceiveTimeout makes a connection left open throw
                    // instead of hanging the test.
                    using (TcpClient refused = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 })
                        Assert.Equal(0, refused.GetStream().Read(new byte[1], 0, 1));
                    // After Done, the proxy call succeeds again and finds exactly one devs group.
                    console.Feed(server, "cleanjet");
                    Assert.True(console.WaitForOutput("Done", 10000), console.Output);
                    Assert.Single(security.GetGroups("devs"));
                    // Each text comes from one command of the batch; the wrong perf counter
                    // message is the reply to perf none.
                    foreach (string text in new string[] { "'createorganization <org_name> <org_id> <org_owner>'",
                        "PROCESS INFO", "Garbage collecting... ", "Cache name", "Available performance counters:",
                        "You entered a wrong perf counter", "NO ACTIVE METHOD CALLS", "NETWORK CONNECTIONS",
                        "Cleaning: triggers.dat" })
                        Assert.Contains(text, console.Output);

                    // The shell prompt the test expects: machine name, colon, server port, then
                    // ">".
                    string serverName = Environment.MachineName + ":" + port;
                    int shellExitCode = -1;
                    // The shell runs Main on a second thread with the shell subcommand; its
                    // commands are fed before it starts, and exit ends it.
                    Thread shell = new Thread(() => shellExitCode = LoaderApp.Main(new string[] { "shell" }));
                    // Added only now, so finding exactly one testers group afterwards shows that
                    // the shell's reloadusers reached the server.
                    UserGroupManagement.CreateGroup(new Group("testers"), ProviderConfiguration.GetGroupsFile());
                    foreach (string command in new string[] { "gcinfo", "help", "reloadusers", "exit" })
                        console.Feed(shell, command);
                    shell.Start();

                    Assert.True(shell.Join(30000), console.Output);
                    Assert.Equal(0, shellExitCode);
                    Assert.Contains(serverName + ">", console.Output);
                    Assert.Contains("'backup organization rep'", console.Output);
                    Assert.Single(security.GetGroups("testers"));
                }
                finally
                {
                    // Sent from finally so the server thread ends even when an assertion above
                    // failed; Join waits up to 60 s.
                    console.Feed(server, "shutdown");
                    Assert.True(server.Join(60000), console.Output);
                    ServerConf.UnitTesting = false;
                    Environment.SetEnvironmentVariable("TMPDIR", previousTmp);
                }

                Assert.Equal(0, exitCode);
                // Printed by the server while it shuts down, and checked only after the thread has
                // joined.
                Assert.Contains("No more requests in process, closing", console.Output);
            }

            Directory.Delete(folder, true);
        }

        /// <summary>
        /// True once nothing answers on the port, within 30 s.
        /// </summary>
        static bool StopsListening(int port)
        {
            // Up to 300 tries 100 ms apart, about 30 s in all; each accepted connection is held
            // for 100 ms before the next try, and the first refused one returns true.
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        Thread.Sleep(100);
                }
                catch (SocketException)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The start of the README, as its own process with no licence file and no testing mode:
        /// the licence check stops the server with its own message and exit code 1.
        /// </summary>
        [Fact]
        public void StartWithoutALicenceFileStopsAtTheLicenceCheck()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);

            // ServerFolder removes plasticd.lic and plasticd.token.lic here, so the server finds
            // no licence file.
            using (new ServerFolder())
            {
                ServerConfigData config = new ServerConfigData();
                config.Language = "en";
                config.WorkingMode = SEIDWorkingMode.UPWorkingMode.ToString();
                ServerConfigDataFile.Save(Path.Combine(folder, "server.conf"), config);
                File.WriteAllText(Path.Combine(folder, "jet.conf"),
                    "basepath=" + Path.Combine(folder, "jet") + Environment.NewLine);

                // A new process has its own statics, so the ServerConf.UnitTesting value set in
                // this process does not reach it.
                ProcessStartInfo start = new ProcessStartInfo("dotnet");
                start.ArgumentList.Add(typeof(LoaderApp).Assembly.Location);
                start.ArgumentList.Add("--console");
                foreach (string option in new string[] { "configfile=server.conf",
                    "fsconffile=jet.conf", "dbconffile=db.conf", "remotingfile=remoting.conf" })
                    start.ArgumentList.Add("--" + option.Replace("=", "=" + folder + "/"));
                start.RedirectStandardOutput = true;
                // Standard input is redirected and never written, so the server does not read the
                // test runner's input.
                start.RedirectStandardInput = true;

                using (Process server = Process.Start(start))
                {
                    // After 60 s a process still running is killed together with its child
                    // processes, and the assertions below then fail with its output as the
                    // message.
                    bool exited = server.WaitForExit(60000);
                    if (!exited)
                        server.Kill(true);
                    string output = server.StandardOutput.ReadToEnd();
                    Assert.True(exited, output);
                    Assert.Equal(1, server.ExitCode);
                    Assert.Contains("can't work without a license file", output);
                }
            }

            Directory.Delete(folder, true);
        }
    }
}
