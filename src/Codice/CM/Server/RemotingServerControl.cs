/*
 * Prepares and manages the server's remoting setup through static helpers. GetRemotingConf
 * produces configuration text, either from the existing file or from generated channels with
 * changed ports applied, and passes it through the config upgrader. InitRemotingForRemotingServer
 * hands that text to RemotingControl once, until UnregisterChannels clears the flag.
 * PublishRemotingServices and DisconnectService then expose or withdraw objects at their URIs.
 * RepIdFromString parses repository id text made of one or two numeric parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Services;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class RemotingServerControl
    {
        public static void InitRemotingForRemotingServer(
            string remotingConf)
        {
            // The static flag makes channel setup run once. Later calls only reapply the
            // ServicePointManager settings until UnregisterChannels resets the flag.
            if (!mbRemotingChannelConfigured)
            {
                mbRemotingChannelConfigured = true;
                SetupRemotingChannel(remotingConf);
            }

            ConfigureServicePoint();
        }

        public static void PublishRemotingServices(
            Dictionary<string, MarshalByRefObject> services)
        {
            // Each key is the object URI passed to RemotingServices.Marshal, so the object becomes
            // reachable at that path on the registered channels.
            foreach (string path in services.Keys)
            {
                RemotingServices.Marshal(services[path], path);
            }
        }

        public static void DisconnectService(
            MarshalByRefObject service)
        {
            RemotingServices.Disconnect(service);
        }

        public static void UnregisterChannels()
        {
            // Removes every registered channel, including any this class didn't create.
            IChannel[] channels = ChannelServices.RegisteredChannels;

            foreach (IChannel channel in channels)
            {
                ChannelServices.UnregisterChannel(channel);
            }

            // Let the next call to InitRemotingServer init the server.
            mbRemotingChannelConfigured = false;
        }

        public static string GetRemotingConf(
            string remotingConfFileFromServerConf,
            PortConf tcpPort, PortConf sslPort, PortConf frontendPort)
        {
            // The existing file is used as it is only when it exists and no port was changed;
            // otherwise text is generated into a temp file. For example, an existing file plus a
            // changed TCP port goes through CreateRemotingConfFromPortConf, while no file at all
            // goes through CreateTmpRemotingFile.
            bool bCreateTrunkRemotingConf = File.Exists(remotingConfFileFromServerConf);

            if (bCreateTrunkRemotingConf &&
                !IsRemotingConfigurationModifiedByCLI(tcpPort, sslPort, frontendPort))
            {
                mLog.Info("Using default remoting.conf");

                bool bUpgradeToPlastic = false;

                string tmpConf = Path.GetTempFileName();

                try
                {
                    // The upgrader writes to tmpConf and reports whether it did. When it didn't,
                    // the original file is read instead, and the temp copy is deleted only after
                    // an upgrade.
                    bUpgradeToPlastic = RemotingConfUpgraderToPlasticPipe.UpgradeConfigFile(
                        remotingConfFileFromServerConf, tmpConf);

                    if (!bUpgradeToPlastic)
                        tmpConf = remotingConfFileFromServerConf;

                    return File.ReadAllText(tmpConf);
                }
                finally
                {
                    if (bUpgradeToPlastic)
                        File.Delete(tmpConf);
                }
            }

            string tmpFileName = Path.GetTempFileName();

            try
            {
                if (!bCreateTrunkRemotingConf)
                    CreateTmpRemotingFile(
                        tmpFileName, tcpPort, sslPort, frontendPort);
                else
                    CreateRemotingConfFromPortConf(
                        tmpFileName, remotingConfFileFromServerConf,
                        tcpPort, sslPort, frontendPort);

                // The temp file is upgraded in place and read back, so the caller gets text rather
                // than a path. The temp file is deleted even if a step throws.
                RemotingConfUpgraderToPlasticPipe.UpgradeConfigFile(
                    tmpFileName, tmpFileName);

                return File.ReadAllText(tmpFileName);
            }
            finally
            {
                File.Delete(tmpFileName);
            }
        }

        internal static bool IsRemotingConfigurationModifiedByCLI(
            PortConf tcpPort, PortConf sslPort, PortConf frontendPort)
        {
            // Null ports count as unchanged. The result is true only if at least one given port
            // reports WasModified.
            if (tcpPort != null && tcpPort.WasModified())
                return true;

            if (frontendPort != null && frontendPort.WasModified())
                return true;

            return (sslPort != null && sslPort.WasModified());
        }

        static void SetupRemotingChannel(string remotingConfContent)
        {
            // RemotingControl.ConfigureRemoting takes a file path, so the text is written to a
            // temp file. That file is removed whether configuration succeeds or not.
            string tempRemotingConfFile = Path.GetTempFileName();

            try
            {
                File.WriteAllText(tempRemotingConfFile, remotingConfContent);
                RemotingControl.ConfigureRemoting(tempRemotingConfFile);
            }
            finally
            {
                File.Delete(tempRemotingConfFile);
            }
        }

        static void CreateRemotingConfFromPortConf(
            string dst, string src, PortConf tcpPort, PortConf sslPort,
            PortConf frontendPort)
        {
            if (tcpPort != null && sslPort != null)
            {
                mLog.InfoFormat(
                    "Creating new remoting.conf setting Port {0} and SslPort {1}",
                    tcpPort.Number, sslPort.Number);
            }

            // Need to change the ports of the default remote.conf read in src.
            string remotingContents = string.Empty;

            using (FileStream remotingConfRead = new FileStream(
                   src, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
            {
                using (StreamReader reader = new StreamReader(remotingConfRead))
                {
                    remotingContents = reader.ReadToEnd();
                }
            }

            // Replacements run in the order TCP, frontend, SSL, each aimed at one property by its
            // marker text. A null PortConf leaves that part of the file as it was.
            if (tcpPort != null)
                remotingContents = RemotingConfigBuilder.PortReplacer.ReplaceChannelPort(
                    remotingContents, tcpPort.Number, "port", "PlasticTcpChannel");

            if (frontendPort != null)
                remotingContents = RemotingConfigBuilder.PortReplacer.ReplaceChannelPort(
                    remotingContents, frontendPort.Number, "frontendSocketPort", "frontendSocketPort");

            if (sslPort != null)
                remotingContents = RemotingConfigBuilder.PortReplacer.ReplaceChannelPort(
                    remotingContents, sslPort.Number, "port", "PlasticSecuredTcpChannel");

            // File to create and write the changes.
            using (TextWriter writer = new StreamWriter(dst))
            {
                writer.Write(remotingContents);
            }
        }

        static void CreateTmpRemotingFile(
            string tmpFileName, PortConf tcpPort,
            PortConf sslPort, PortConf frontendPort)
        {
            mLog.Info("Creating default remoting.conf");

            using (TextWriter writer = new StreamWriter(tmpFileName))
            {
                RemotingConfigBuilder.AddHeader(writer);

                // A TCP channel is written only when tcpPort is given, in its frontend form when a
                // modified frontend port exists. An SSL channel is written only when sslPort was
                // modified, with fixed sslPfxFile and sslPfxFilePassword values.
                if (tcpPort != null)
                {
                    if (frontendPort != null && frontendPort.WasModified())
                    {
                        RemotingConfigBuilder.AddFrontEndChannel(
                            writer, tcpPort.Number, frontendPort.Number);
                    }
                    else
                    {
                        RemotingConfigBuilder.AddStandardChannel(
                            writer, tcpPort.Number);
                    }
                }

                if (sslPort != null && sslPort.WasModified())
                {
                    Dictionary<string, string> props = new Dictionary<string, string>();
                    props.Add("sslPfxFile", "ssl-certificate.pfx");
                    props.Add("sslPfxFilePassword", "|SoC|<ENCRYPTED_CERTIFICATE_PASSWORD>");
                    RemotingConfigBuilder.AddSslChannel(
                        writer, sslPort.Number, props);
                }

                RemotingConfigBuilder.AddFooter(writer);
            }
        }

        /// <summary>
        /// These are process-wide ServicePointManager defaults: Nagle's algorithm off, no Expect:
        /// 100-continue handshake, and up to 500 concurrent connections per endpoint.
        /// </summary>
        static void ConfigureServicePoint()
        {
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 500;
        }

        static bool mbRemotingChannelConfigured = false;

        private static readonly ILog mLog =
          LogManager.GetLogger("RemotingControl");
    }

    public static class RepIdFromString
    {
        /// <summary>
        /// A plain number gives a one-part id, and two numbers joined by one underscore give a
        /// two-part id. For example, 42 gives RepId(42) and 12_34 gives RepId(12, 34), while
        /// 12_34_5 or 12_x give RepId.Invalid.
        /// </summary>
        public static RepId Get(string input)
        {
            uint repId;
            if (uint.TryParse(input, out repId))
                return new RepId(repId);

            if (input.IndexOf("_") < 0)
                return RepId.Invalid;

            string[] values = input.Split('_');

            if (values.Length != 2)
                return RepId.Invalid;

            uint repId1;
            if (!uint.TryParse(values[0], out repId1))
                return RepId.Invalid;

            uint repId2;
            if (!uint.TryParse(values[1], out repId2))
                return RepId.Invalid;

            return new RepId(repId1, repId2);
        }
    }
}
