/*
 * Decides which wire protocol to use for a server. The local alias always gets Plastic; otherwise
 * a value recorded with SetProtocol wins, then the optional selection read from a configuration
 * file, and Unknown if neither applies. Values found in the file are not copied into the override
 * map.
 */
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace PlasticPipe
{
    public class ProtocolControl
    {
        ProtocolSelection mProtocolSelection;
        Dictionary<string, ProtocolSelection.ProtocolType> mServers = new Dictionary<string, ProtocolSelection.ProtocolType>();

        /// <summary>
        /// A missing file leaves the selection null, so only overrides and the local alias resolve
        /// to a known protocol.
        /// </summary>
        public ProtocolControl(string file)
        {
            if (!File.Exists(file))
                return;

            mProtocolSelection = ProtocolSelection.FromFile(file);
        }

        public ProtocolControl(ProtocolSelection protocolSelection)
        {
            mProtocolSelection = protocolSelection;
        }

        public ProtocolSelection.ProtocolType GetProtocol(string server)
        {
            if (BuildPlasticServer.IsLocalOnlyServer(server))
                return ProtocolSelection.ProtocolType.Plastic;

            ProtocolSelection.ProtocolType result;

            // This lookup is case-sensitive, unlike ProtocolSelection, which lowercases server
            // names.
            lock (mServers)
            {
                if (mServers.TryGetValue(server, out result))
                    return result;
            }

            if (mProtocolSelection == null)
                return ProtocolSelection.ProtocolType.Unknown;

            result = mProtocolSelection.GetProtocol(server);
            mLog.DebugFormat("Protocol for {0} detected as {1} from plasticpipeprotocol.conf",
                server, result);
            return result;
        }

        /// <summary>
        /// A later call overwrites an earlier one for the same server string.
        /// </summary>
        public void SetProtocol(string server, ProtocolSelection.ProtocolType protocol)
        {
            lock (mServers)
            {
                if (mServers.ContainsKey(server))
                {
                    mServers[server] = protocol;
                    return;
                }

                mServers.Add(server, protocol);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("ProtocolControl");
    }
}
