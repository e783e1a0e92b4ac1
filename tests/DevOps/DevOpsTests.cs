using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Server.Devops;
using Codice.CM.Server.WatchDog;

using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.DevOps
{
    /// <summary>
    /// The rules the DevOps jobs rest on: the watchdog channel the server reads its commands from,
    /// and the plug configuration the web admin saves and the plug service loads at start.
    /// </summary>
    public class DevOpsTests : IDisposable
    {
        public DevOpsTests()
        {
            mFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        [Fact]
        public void WatchdogChannelSkipsCommandsOfAnEarlierRun()
        {
            string input = Path.Combine(mFolder, "watchdog", "in");
            string output = Path.Combine(mFolder, "watchdog", "out");
            Directory.CreateDirectory(Path.GetDirectoryName(input));

            WriteCommand(input, new ProcessChannel.Line("shutdown", "1"));
            Thread.Sleep(20);

            using (ProcessChannel channel = ProcessChannel.Create(DateTime.Now, input, output))
            {
                Assert.False(channel.NewLine());

                Thread.Sleep(20);
                WriteCommand(input, new ProcessChannel.Line("shutdown", "5000"));

                Assert.True(channel.NewLine());
                ProcessChannel.Line line = channel.ReadLine();
                Assert.Equal("shutdown", line.Command);
                Assert.Equal("5000", line.ExtraInfo);
                Assert.False(channel.NewLine());
            }
        }

        [Fact]
        public void PlugConfigurationSavedIsLoadedToStart()
        {
            PlugConfig config = new PlugConfig();
            config.Name = "Main Jira";
            config.Type = PlugType.IssueTracker;
            config.Plug = "jira";
            config.ApiKey = "key-1";
            config.Start = true;
            config.Configuration = "{\"url\": \"http://127.0.0.1:8080\"}";

            PlugConfigStorage.SavePlug(mFolder, config);

            List<PlugConfig> loaded = PlugConfigStorage.LoadAllPlugs(mFolder);

            PlugConfig plug = Assert.Single(loaded);
            Assert.Equal("Main Jira", plug.Name);
            Assert.Equal(PlugType.IssueTracker, plug.Type);
            Assert.True(plug.Start);
            Assert.Equal("http://127.0.0.1:8080",
                JObject.Parse(plug.Configuration).Value<string>("url"));
        }

        static void WriteCommand(string input, ProcessChannel.Line line)
        {
            using (FileStream stream = new FileStream(
                input, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.WriteLine(ProcessChannel.LineParser.Serialize(line));
            }
        }

        readonly string mFolder;
    }
}
