/*
 * Sets up the logging system from a configuration file in the server folder and sets logging
 * properties for each thread. ConfigureLogging and ConfigureLoggingForceNodeName both pass a
 * NodeName property, chosen from an explicit name, the server configuration or a default. The
 * InitLogFor methods label the calling thread with a prefix plus its managed thread id.
 */
using System.IO;
using System.Threading;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class LoggerSetup
    {
        private static string mLoggerFileName;

        private static class LoggerPropertiesBag
        {
            internal static Dictionary<string, string> Get(string forcedNodeName)
            {
                string nodeName = GetNodeNameForLogging(forcedNodeName);
                return new Dictionary<string, string>() { { "NodeName", nodeName} };
            }

            /// <summary>
            /// Order of precedence: a non-empty forced name, then the configured node name, then
            /// the fallback. For example, null with no configured node gives unnamed_node.
            /// </summary>
            static string GetNodeNameForLogging(string forcedNodeName)
            {
                if (!string.IsNullOrEmpty(forcedNodeName))
                    return forcedNodeName;

                string node = ServerConf.Get().GetNodeName();
                if (!string.IsNullOrEmpty(node))
                    return node;

                return DEFAULT_UNNAMED_NODE;
            }

            const string DEFAULT_UNNAMED_NODE = "unnamed_node";
        }

        public static void ConfigureLogging(string file)
        {
            ConfigureLoggingWithPropeties(
                file, LoggerPropertiesBag.Get(null));
        }

        public static void ConfigureLoggingForceNodeName(string file, string cliNodeName)
        {
            ConfigureLoggingWithPropeties(
                file, LoggerPropertiesBag.Get(cliNodeName));
        }

        /// <summary>
        /// Affects only later configuration calls that pass a null file; an explicitly passed file
        /// still takes priority.
        /// </summary>
        public static void SetLogConfFile(string file)
        {
            mLoggerFileName = file;
        }

        public static void InitLogForMainThread()
        {
            InitLogJustWithThId("Main-");
        }

        public static void InitLogForAuditThread()
        {
            InitLogJustWithThId("Audit-");
        }

        public static void InitLogForActivitySchedulerThread()
        {
            InitLogJustWithThId("ActivityScheduler-");
        }

        public static void InitLogForAutoDiscoveryThread()
        {
            InitLogJustWithThId("AutoDiscovery-");
        }

        public static void InitLogForInitServicesThread()
        {
            InitLogJustWithThId("InitServices-");
        }

        public static void InitLogForReplicationDaemonThread()
        {
            InitLogJustWithThId("R-");
        }

        /// <summary>
        /// ThreadId is built from the calling thread's managed id, so each thread must make this
        /// call itself; the request, user, machine and transaction properties are set to empty
        /// strings. Example: managed thread 7 calling InitLogForReplicationDaemonThread gets
        /// ThreadId R-7.
        /// </summary>
        static void InitLogJustWithThId(string thIdPrefix)
        {
            LogManager.SetThreadContextProperty(
                "ThreadId",
                thIdPrefix + Thread.CurrentThread.ManagedThreadId.ToString());

            LogManager.SetThreadContextProperty(
                "RequestId",
                string.Empty);

            LogManager.SetThreadContextProperty(
                "UserId",
                string.Empty);

            LogManager.SetThreadContextProperty(
                "ClientMachine",
                string.Empty);

            LogManager.SetThreadContextProperty(
                "TransactionID",
                string.Empty);
        }

        static void ConfigureLoggingWithPropeties(
            string file, Dictionary<string, string> customLogProperties)
        {
            // A null file falls back first to the name stored by SetLogConfFile and then to
            // loader.log.conf. The name is combined with the server folder, so a relative name
            // resolves inside that folder.
            if (file == null)
            {
                if (mLoggerFileName != null)
                    file = mLoggerFileName;
                else
                    file = "loader.log.conf";
            }

            string logPath = Path.Combine(ServerPath.Get(), file);
            Configurator.ConfigureAndWatchWithCustomProperties(logPath, customLogProperties);
        }
    }
}
