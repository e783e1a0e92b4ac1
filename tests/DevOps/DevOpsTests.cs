/*
 * Each test runs in a fresh class instance. The constructor makes a random temp folder and the
 * devops folder beside the server binaries, and Dispose deletes both, so plug definitions, configs
 * and pid files never carry from one test to the next. Tests that start a TestServer pass
 * TurnDevOpsOn to enable DevOps and choose the web socket port. The watchdog tests talk to
 * ProcessChannel through its input file, appending serialized command lines with WriteCommand. The
 * shutdown test runs the whole server through LoaderApp.Main on its own thread, using config files
 * written into the temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;
using Codice.CM.Server.Devops;
using Codice.CM.Server.WatchDog;
using Codice.CM.Server.WebSockets;

using Newtonsoft.Json.Linq;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using WebSocketSharp;
using Xunit;

using Tests.Loader;
using Tests.Server;

namespace Tests.DevOps
{
    /// <summary>
    /// The DevOps jobs of a server started with DevOps on: the web socket service that passes
    /// trigger events to registered clients, the plug service that starts and stops plug
    /// processes, and the watchdog channel the server reads its commands from. The devops folder
    /// is the one beside the server binaries, made by the test and removed after it.
    /// </summary>
    [Collection("ServerConf")]
    public class DevOpsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so every test gets its own random mFolder, while
        /// mDevopsFolder is the same fixed path each time.
        /// </summary>
        public DevOpsTests()
        {
            mFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(mFolder);
            Directory.CreateDirectory(mDevopsFolder);
        }

        public void Dispose()
        {
            // Both deletes are recursive, so the pid folder and the saved plug files under the
            // devops folder go too.
            Directory.Delete(mFolder, true);
            Directory.Delete(mDevopsFolder, true);
        }

        [Fact]
        public void RegisteredTriggerClientReceivesBranchAttributeChange()
        {
            // This port becomes WebSocketServerPort through TurnDevOpsOn, and the client below
            // connects to it at /plug.
            int port = TestClient.GetFreePort();
            using (TestServer server = new TestServer(data => TurnDevOpsOn(data, port)))
            {
                // Stores "key-1", the same key the login message below presents, in the API key
                // storage at its default path.
                new ApiKeyStorage(ApiKeyStorageDisk.GetDefaultStoragePath()).Conn.Write("key-1");
                // Messages arrive on the socket's callback thread, and this collection hands them
                // to the test thread, which waits on TryTake.
                BlockingCollection<string> received = new BlockingCollection<string>();
                IWebSocketTriggerService triggers = ServiceGarage.Get().GetWebSocketTriggerService();
                WebSocket client = null;

                // websocket-sharp on .NET drops a session whose first message comes before the
                // server has opened it (README); the client then connects again and waits a bit.
                for (int i = 0; i < 5 && !triggers.NeedNotifyBranchAttributeChanged(); i++)
                {
                    // Each round builds a new client, and the sleep grows with i (0, 200, 400, 600
                    // and 800 ms), so the first attempt sends at once. The loop ends early as soon
                    // as the trigger service reports a registered listener.
                    client = new WebSocket("ws://127.0.0.1:" + port + "/plug");
                    client.OnMessage += (sender, e) => received.Add(e.Data);
                    client.Connect();
                    Thread.Sleep(200 * i);
                    try
                    {
                        // Login comes before register, and the register message lists
                        // branchAttributeChanged, the event the test fires. An
                        // InvalidOperationException from Send is swallowed so the next round can
                        // retry.
                        client.Send("{\"action\": \"login\", \"key\": \"key-1\"}");
                        client.Send("{\"action\": \"register\", \"type\": \"trigger\", " +
                            "\"name\": \"bot\", \"eventlist\": [\"branchAttributeChanged\"]}");
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    // Waits up to 10 s, ending early if the registration takes effect or if the
                    // socket leaves the Open state, which starts the next round.
                    SpinWait.SpinUntil(() => triggers.NeedNotifyBranchAttributeChanged()
                        || client.ReadyState != WebSocketState.Open, 10000);
                }
                // If five rounds end without a registration, the test fails here instead of
                // waiting for a message that cannot come.
                Assert.True(triggers.NeedNotifyBranchAttributeChanged());

                RepositoryInfo rep = server.CreateRepository("devops");
                IAttributeHandler attributes = server.Get<IAttributeHandler>("AttributeHandler");
                BranchInfo main = server.Get<IBranchHandler>("BranchHandler").GetMainBranch(rep.Id);
                AttributeInfo info = new AttributeInfo();
                info.Name = "status";
                // Creating the "status" attribute and setting it to "merged" on the main branch is
                // the write that fires the notification.
                attributes.AddAttributesToObjects(rep.Id, attributes.CreateAttribute(rep.Id, info).Id,
                    new LongArray(new long[] { main.Id }), new string[] { "merged" });

                string message;
                // Waits at most 10 s. The JSON carries the event name and, under properties, the
                // attribute value and the repository name.
                Assert.True(received.TryTake(out message, 10000));
                JObject json = JObject.Parse(message);
                Assert.Equal("branchAttributeChanged", json.Value<string>("event"));
                Assert.Equal("merged", json["properties"].Value<string>("attributeValue"));
                Assert.Equal("devops", json["properties"].Value<string>("repository"));
                client.Close();
            }
        }

        [Fact]
        public void PlugConfigurationIsStartedAndStoppedByTheService()
        {
            // DevOps needs a web socket port to be enabled, but no client connects to it in this
            // test.
            using (new TestServer(data => TurnDevOpsOn(data, TestClient.GetFreePort())))
            {
                string script = Path.Combine(mFolder, "plug.sh");
                // With exec the shell becomes the 600 s sleep, so the process started through
                // /bin/sh keeps one pid and stays alive long enough to be inspected.
                File.WriteAllText(script, "exec sleep 600\n");

                PlugDefinition definition = new PlugDefinition();
                definition.Name = "chat";
                definition.Type = PlugType.Notifier;
                definition.Command = "/bin/sh " + script;
                // Saves the plug definition "chat", with its command, under the devops folder the
                // service was given.
                PlugDefinitionStorage.SavePlug(definition,
                    PlugDefinitionStorage.GetDefinitionFilePath(mDevopsFolder, "chat"));

                PlugConfig config = new PlugConfig();
                config.Name = "Team Chat";
                config.Type = PlugType.Notifier;
                config.Plug = "chat";
                config.ApiKey = "key-2";
                config.Configuration = "{}";
                // The config "Team Chat" points to the definition through Plug, and StartPlug
                // below takes the config name, not the definition name.
                PlugConfigStorage.SavePlug(mDevopsFolder, config);

                IDevopsPlugService plugs = ServiceGarage.Get().GetDevopsPlugService();
                plugs.StartPlug("Team Chat");

                // There must be exactly one running plug and exactly one pid file, whose content
                // is the process id.
                Assert.Equal("Team Chat", Assert.Single(plugs.GetRunningPlugs()));
                string pidFile = Assert.Single(
                    Directory.GetFiles(DevopsStoragePath.GetPidFolder(mDevopsFolder)));
                Process process = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile)));
                Assert.False(process.HasExited);

                plugs.StopPlug("Team Chat");

                // Stopping must end the process within 10 s, empty the running list and remove the
                // pid file.
                Assert.True(process.WaitForExit(10000));
                Assert.Empty(plugs.GetRunningPlugs());
                Assert.False(File.Exists(pidFile));
            }
        }

        [Fact]
        public void WatchdogShutdownCommandStopsTheServer()
        {
            // UnitTesting is static, so the finally clears it and it does not reach later tests of
            // the "ServerConf" collection.
            ServerConf.UnitTesting = true;
            int port = TestClient.GetFreePort();
            // The server gets these paths as --watchdogin and --watchdogout; the output file is
            // where the acknowledgement is read from.
            string input = Path.Combine(mFolder, "watchdog", "in");
            string output = Path.Combine(mFolder, "watchdog", "out");

            using (new ServerFolder())
            using (new ConsoleScope())
            {
                ServerConfigData config = new ServerConfigData();
                config.Language = "en";
                config.WorkingMode = SEIDWorkingMode.UPWorkingMode.ToString();
                config.StartWebAdminTool = false;
                TurnDevOpsOn(config, TestClient.GetFreePort());
                ServerConfigDataFile.Save(Path.Combine(mFolder, "server.conf"), config);
                File.WriteAllText(Path.Combine(mFolder, "jet.conf"),
                    "basepath=" + Path.Combine(mFolder, "jet") + Environment.NewLine);
                File.WriteAllText(ServerFolder.PathOf("network.conf"), string.Format(
                    "[{{\"Port\": {0}, \"BindTo\": \"127.0.0.1\"}}]", port));

                // Stays -1 if Main never returns.
                int exitCode = -1;
                Thread server = new Thread(() => exitCode = LoaderApp.Main(new string[] {
                    "--console",
                    "--configfile=" + Path.Combine(mFolder, "server.conf"),
                    "--fsconffile=" + Path.Combine(mFolder, "jet.conf"),
                    "--dbconffile=" + Path.Combine(mFolder, "db.conf"),
                    "--remotingfile=" + Path.Combine(mFolder, "remoting.conf"),
                    "--watchdogin=" + input,
                    "--watchdogout=" + output }));
                // A background thread keeps a server that does not stop from holding the test
                // process open.
                server.IsBackground = true;
                server.Start();

                try
                {
                    // The last test shows a channel skips lines written before it was created, so
                    // the command is written only once the server is listening, after a short
                    // extra pause.
                    TestClient.WaitUntilListening(port);
                    Thread.Sleep(20);
                    WriteCommand(input, new ProcessChannel.Line("shutdown", "5000"));

                    // Allows up to 60 s for Main to return after the shutdown line with extra info
                    // "5000".
                    Assert.True(server.Join(60000));
                }
                finally
                {
                    ServerConf.UnitTesting = false;
                }

                // A clean stop gives exit code 0 and a "shutdown-ack" written back on the output
                // channel.
                Assert.Equal(0, exitCode);
                Assert.Contains("shutdown-ack", File.ReadAllText(output));
            }
        }

        [Fact]
        public void WatchdogChannelSkipsCommandsOfAnEarlierRun()
        {
            string input = Path.Combine(mFolder, "watchdog", "in");
            string output = Path.Combine(mFolder, "watchdog", "out");
            // Only the directory is needed, because WriteCommand creates the input file through
            // FileMode.Append.
            Directory.CreateDirectory(Path.GetDirectoryName(input));

            // Written before the channel exists; the 20 ms pauses keep this write and the later
            // one on either side of the DateTime.Now given to Create.
            WriteCommand(input, new ProcessChannel.Line("shutdown", "1"));
            Thread.Sleep(20);

            using (ProcessChannel channel = ProcessChannel.Create(DateTime.Now, input, output))
            {
                // The line from before creation is not reported as new.
                Assert.False(channel.NewLine());

                Thread.Sleep(20);
                WriteCommand(input, new ProcessChannel.Line("shutdown", "5000"));

                // The later line is reported and read once, with its command and extra info, and
                // after that no line is pending.
                Assert.True(channel.NewLine());
                ProcessChannel.Line line = channel.ReadLine();
                Assert.Equal("shutdown", line.Command);
                Assert.Equal("5000", line.ExtraInfo);
                Assert.False(channel.NewLine());
            }
        }

        static void TurnDevOpsOn(ServerConfigData data, int webSocketPort)
        {
            data.EnableDevOps = true;
            data.WebSocketServerPort = webSocketPort;
        }

        static void WriteCommand(string input, ProcessChannel.Line line)
        {
            // Append creates the file if it is missing, and FileShare.ReadWrite lets the open
            // channel keep reading while the test writes one serialized line per call.
            using (FileStream stream = new FileStream(
                input, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.WriteLine(ProcessChannel.LineParser.Serialize(line));
            }
        }

        readonly string mFolder;
        readonly string mDevopsFolder = Path.Combine(ServerPath.Get(), "devops");
    }
}
