/*
 * Moves the server's listening-port setup between two config files and an editable model. Load
 * reads endpoints from the network file and sorts them into TCP, SSL and UDT port lists, then
 * takes the discovery flag and overridden host name from the server file. Save writes every
 * non-deleted port back as an endpoint, and rewrites the server file only when those two values
 * differ from what it holds. Between these steps, CleanModel drops ports marked deleted and
 * replaces null lists with empty ones, and Validate rejects a model with no ports or with a port
 * number used twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WebAdmin.Configuration.Models;
using CMNetConf = Codice.CM.Server.Configuration.NetworkConfiguration;

using Codice.CM.Server;

namespace WebAdmin.Configuration.Controllers.Network
{
    static class NetworkConfiguration
    {
        /// <summary>
        /// Builds the model in two reads: the port lists come from the network file, then the
        /// server file supplies the discovery flag, parsed leniently by GetBoolValue, and the host
        /// name.
        /// </summary>
        internal static NetworkConfigurationModel Load(
            string configFilePath, string serverConfFilePath)
        {
            List<Port> tcpPorts = null;
            List<SslPort> sslPorts = null;
            List<Port> udtPorts = null;

            GetPortsFromNetworkConfFile(
                configFilePath, out tcpPorts, out sslPorts, out udtPorts);

            NetworkConfigurationModel networkConfig = new NetworkConfigurationModel();
            networkConfig.TcpPorts = tcpPorts;
            networkConfig.SslPorts = sslPorts;
            networkConfig.UdtPorts = udtPorts;

            ServerConfigData serverConf = ServerConfigDataFile.Load(
                serverConfFilePath);

            networkConfig.UdpDiscoveryService = GetBoolValue(serverConf.EnableDiscoveryService);
            networkConfig.OverriddenHostName = serverConf.ServerName;

            return networkConfig;
        }

        /// <summary>
        /// The network file is always written. The server file is loaded fresh and saved back only
        /// when HasServerConfChanged reports a difference, so an unchanged form leaves it
        /// untouched. The flag is written with bool.ToString(), giving "True" or "False", which
        /// GetBoolValue reads back case-insensitively.
        /// </summary>
        internal static void Save(
            NetworkConfigurationModel networkConf,
            string configFilePath, string serverConfFilePath)
        {
            SaveNetworkConfig(configFilePath, networkConf);

            ServerConfigData serverConf = ServerConfigDataFile.Load(
                serverConfFilePath);

            if (!HasServerConfChanged(serverConf, networkConf))
                return;

            serverConf.ServerName = networkConf.OverriddenHostName;
            serverConf.EnableDiscoveryService = networkConf.UdpDiscoveryService.ToString();

            ServerConfigDataFile.Save(serverConfFilePath, serverConf);
        }

        /// <summary>
        /// Normalises the three lists in place: a null list becomes empty and any port flagged
        /// IsDeleted is removed, so the lists can be enumerated afterwards without null checks.
        /// </summary>
        internal static void CleanModel(NetworkConfigurationModel networkConf)
        {
            if (networkConf.TcpPorts == null)
                networkConf.TcpPorts = new List<Port>();
            else
                networkConf.TcpPorts.RemoveAll(port => port.IsDeleted);

            if (networkConf.SslPorts == null)
                networkConf.SslPorts = new List<SslPort>();
            else
                networkConf.SslPorts.RemoveAll(port => port.IsDeleted);

            if (networkConf.UdtPorts == null)
                networkConf.UdtPorts = new List<Port>();
            else
                networkConf.UdtPorts.RemoveAll(port => port.IsDeleted);
        }

        internal static bool Validate(
            NetworkConfigurationModel networkConf,
            out string errorMessage)
        {
            // GetCount treats a null list as zero, so a model whose lists are all null or empty
            // fails here with the message below.
            bool hasPorts =
                GetCount(networkConf.TcpPorts) +
                GetCount(networkConf.UdtPorts) +
                GetCount(networkConf.SslPorts)
                > 0;

            if (!hasPorts)
            {
                errorMessage = "At least one port must be configured.";
                return false;
            }

            // Port numbers from all three lists go into one pool, so the same number clashes even
            // across transports, e.g. TCP 8087 and UDT 8087.
            List<int> portsNumbers = new List<int>();
            portsNumbers.AddRange(networkConf.TcpPorts.Select(port => port.PortNumber));
            portsNumbers.AddRange(networkConf.SslPorts.Select(port => port.PortNumber));
            portsNumbers.AddRange(networkConf.UdtPorts.Select(port => port.PortNumber));

            // After sorting, duplicates sit next to each other, so one pass comparing neighbours
            // finds them. With TCP 8087, SSL 8088 and UDT 8087 the list becomes [8087, 8087, 8088]
            // and the first comparison reports 8087; only the smallest duplicated number is
            // reported.
            portsNumbers.Sort();

            for (int index = 0; index < portsNumbers.Count - 1; index++)
            {
                if (portsNumbers[index] == portsNumbers[index + 1])
                {
                    errorMessage = String.Format(
                        "The port number {0} is duplicated.",
                        portsNumbers[index]);
                    return false;
                }
            }

            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Sorts each endpoint into one list. NoneAndSsl endpoints are dropped and Ssl endpoints go
        /// to the SSL list whatever their transport. Remaining Tcp endpoints go to TCP, and every
        /// other transport lands in UDT.
        /// </summary>
        static void GetPortsFromNetworkConfFile(
            string networkFilePath,
            out List<Port> tcpPorts,
            out List<SslPort> sslPorts,
            out List<Port> udtPorts)
        {
            List<CMNetConf.EndPoint> endpoints = CMNetConf.Load(networkFilePath);

            tcpPorts = new List<Port>();
            sslPorts = new List<SslPort>();
            udtPorts = new List<Port>();

            foreach (CMNetConf.EndPoint endpoint in endpoints)
            {
                //We don't support the configuration none+ssl this sentence is for backwards compatibility)
                if (endpoint.Security == CMNetConf.EndPoint.SecurityType.NoneAndSsl)
                    continue;

                if (endpoint.Security == CMNetConf.EndPoint.SecurityType.Ssl)
                {
                    // Certificate file and password are carried only on SSL ports.
                    sslPorts.Add(new SslPort
                    {
                        PortNumber = endpoint.Port,
                        BindTo = GetPortBindTo(endpoint),
                        PfxCertificate = endpoint.SslPfxFile,
                        PfxPassword = endpoint.SslPfxFilePassword,
                    });
                    continue;
                }

                if (endpoint.Type == CMNetConf.EndPoint.TransportType.Tcp)
                {
                    tcpPorts.Add(new Port
                    {
                        PortNumber = endpoint.Port,
                        BindTo = GetPortBindTo(endpoint),
                    });
                    continue;
                }

                udtPorts.Add(new Port
                {
                    PortNumber = endpoint.Port,
                    BindTo = GetPortBindTo(endpoint),
                });
            }
        }

        /// <summary>
        /// Rebuilds the whole endpoint list from the model and saves it in the order TCP, SSL, UDT.
        /// It filters deleted ports itself, so it does not depend on CleanModel having run. SSL
        /// ports are always written with Tcp transport plus their certificate settings.
        /// </summary>
        static void SaveNetworkConfig(
            string networkFilePath,
            NetworkConfigurationModel networkConf)
        {
            List<CMNetConf.EndPoint> endpoints = new List<CMNetConf.EndPoint>();

            foreach (Port port in networkConf.TcpPorts.Where(port => !port.IsDeleted))
            {
                endpoints.Add(new CMNetConf.EndPoint
                {
                    Type = CMNetConf.EndPoint.TransportType.Tcp,
                    Port = port.PortNumber,
                    BindTo = port.BindTo,
                    RejectRemoteRequests = port.IsLocalhost,
                });
            }

            foreach (SslPort port in networkConf.SslPorts.Where(port => !port.IsDeleted))
            {
                endpoints.Add(new CMNetConf.EndPoint
                {
                    Security = CMNetConf.EndPoint.SecurityType.Ssl,
                    Type = CMNetConf.EndPoint.TransportType.Tcp,
                    Port = port.PortNumber,
                    BindTo = port.BindTo,
                    RejectRemoteRequests = port.IsLocalhost,
                    SslPfxFile = port.PfxCertificate,
                    SslPfxFilePassword = port.PfxPassword,
                });
            }

            foreach (Port port in networkConf.UdtPorts.Where(port => !port.IsDeleted))
            {
                endpoints.Add(new CMNetConf.EndPoint
                {
                    Type = CMNetConf.EndPoint.TransportType.Udt,
                    Port = port.PortNumber,
                    BindTo = port.BindTo,
                    RejectRemoteRequests = port.IsLocalhost,
                });
            }

            CMNetConf.Save(endpoints, networkFilePath);
        }

        static string GetPortBindTo(CMNetConf.EndPoint endPoint)
        {
            return endPoint.RejectRemoteRequests
                ? "127.0.0.1"
                : endPoint.BindTo;
        }

        /// <summary>
        /// This String.Compare overload is case-sensitive, so a host name that differs only in
        /// letter case counts as a change.
        /// </summary>
        static bool HasServerConfChanged(
        ServerConfigData serverConf,
        NetworkConfigurationModel networkConf)
        {
            return
                GetBoolValue(serverConf.EnableDiscoveryService) != networkConf.UdpDiscoveryService ||
                String.Compare(serverConf.ServerName, networkConf.OverriddenHostName) != 0;
        }

        /// <summary>
        /// Accepts "true" or "yes" in any letter case; null, empty or any other text reads as
        /// false.
        /// </summary>
        static bool GetBoolValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            return
                string.Compare(value, "true", true) == 0 ||
                string.Compare(value, "yes", true) == 0;
        }

        /// <summary>
        /// Takes the non-generic IList so one helper counts both List&lt;Port&gt; and
        /// List&lt;SslPort&gt;.
        /// </summary>
        static int GetCount(System.Collections.IList list)
        {
            return list == null ? 0 : list.Count;
        }
    }
}
