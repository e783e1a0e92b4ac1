/*
 * Rewrites a remoting configuration that still names the old Codice.Channels types so that it
 * names the PlasticPipe ones. The result goes to a separate temporary path and the source file is
 * left unchanged. The method returns false and writes nothing when the text has no Codice.Channels
 * reference.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class RemotingConfUpgraderToPlasticPipe
    {
        public static bool UpgradeConfigFile(string configfile, string tmpPath)
        {
            string content;
            using (FileStream file = new FileStream(configfile, FileMode.Open, FileAccess.Read))
            using (StreamReader sr = new StreamReader(file))
            {
                content = sr.ReadToEnd();
            }

            if (content.IndexOf("Codice.Channels") < 0)
                return false;

            // Replace is ordinal and case-sensitive, so this first step changes only the lowercase
            // assembly name. For example,
            // type="Codice.Channels.PlasticTcpChannel,plastictcpchannel" becomes
            // type="PlasticPipe.Remoting.Tcp.PlasticTcpChannel,plasticpipe" after the type
            // replacement below.
            string upgraded = content.Replace("plastictcpchannel", "plasticpipe");
            upgraded = upgraded.Replace("Codice.Channels.PlasticTcpChannel",
                "PlasticPipe.Remoting.Tcp.PlasticTcpChannel");
            upgraded = upgraded.Replace("Codice.Channels.ClientSinkProvider",
                "PlasticPipe.Remoting.ClientSinkProvider");
            upgraded = upgraded.Replace("Codice.Channels.PlasticSecuredTcpChannel",
                "PlasticPipe.Remoting.Tcp.Ssl.PlasticSecuredTcpChannel");
            upgraded = upgraded.Replace("Codice.Channels.UdtChannel",
                "PlasticPipe.Remoting.Udt.UdtChannel");
            upgraded = upgraded.Replace("Codice.Channels.PlasticBinaryServerFormatterSinkProvider",
                "PlasticPipe.Remoting.PlasticBinaryServerFormatterSinkProvider");

            mLog.DebugFormat("remoting.conf upgraded in tmp file from \n[{0}]\nto:\n[{1}]",
                content, upgraded);

            // Only the temporary file is written, after logging the old and new text.
            File.WriteAllText(tmpPath, upgraded);
            return true;
        }

        static readonly ILog mLog = LogManager.GetLogger("RemotingConfUpgrader");
    }
}
