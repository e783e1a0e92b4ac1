/*
 * Writes a log4net XML config into a temp folder and applies it through Configurator, adding
 * NodeName as a global property and ThreadId as a thread-context property. It then logs two
 * messages and reads the file back only after the configuration is reset. The pattern prints both
 * properties, so the single expected line shows "node-a" and "Main-1".
 */
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;
using Xunit;

namespace Tests.Foundations
{
    public class LoggingTests
    {
        [Fact]
        public void MessagesReachTheFileOfTheConfigWithNodeAndThreadProperties()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string logFile = Path.Combine(folder, "server.log");
            string confFile = Path.Combine(folder, "loader.log.conf");
            File.WriteAllText(confFile,
                "<log4net>" +
                "  <appender name='File' type='log4net.Appender.FileAppender'>" +
                "    <file value='" + logFile + "' />" +
                "    <layout type='log4net.Layout.PatternLayout'>" +
                "      <conversionPattern value='%property{NodeName} %property{ThreadId} %-5level %logger - %message%newline' />" +
                "    </layout>" +
                "  </appender>" +
                "  <root><level value='INFO' /><appender-ref ref='File' /></root>" +
                "</log4net>");

            try
            {
                Configurator.ConfigureAndWatchWithCustomProperties(
                    confFile, new Dictionary<string, string>() { { "NodeName", "node-a" } });
                LogManager.SetThreadContextProperty("ThreadId", "Main-1");

                ILog log = LogManager.GetLogger("Checkin");
                log.Info("checkin done");
                // DEBUG is below the root level INFO, so the file ends up with one line.
                log.Debug("not written below INFO");

                Assert.Contains(logFile, LogManager.GetLogFileAppenders());
            }
            finally
            {
                // Resetting shuts down the file appender, so the file can be read below and later
                // tests do not inherit this configuration.
                log4net.LogManager.GetRepository(typeof(LogManager).Assembly).ResetConfiguration();
            }

            string[] lines = File.ReadAllLines(logFile);
            // %-5level pads INFO to five characters, which gives the two spaces before "Checkin".
            Assert.Equal(new string[] { "node-a Main-1 INFO  Checkin - checkin done" }, lines);
        }
    }
}
