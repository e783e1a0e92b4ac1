/*
 * Opens a TLS data connection to the tube server and returns the underlying socket for reuse. The
 * configuration comes from SetPlasticTubeConfiguration if it was given, otherwise from the
 * configuration file. CreateTubeDataConnection connects, negotiates TLS and runs PerformHandshake
 * over the encrypted stream. It then closes its stream wrappers but keeps the socket open. Each
 * phase is timed and logged.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;

using PlasticPipe.Client;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace PlasticPipe.Tube
{
    public static class TubeDataConnection
    {
        public static void SetPlasticTubeConfiguration(PlasticTubeConfiguration conf)
        {
            // Passing null clears the override, so later connections fall back to reading the
            // file.
            mTubeConf = conf;
        }

        public static bool IsConfigured()
        {
            return mTubeConf != null;
        }

        public static ReusableTcpClient CreateTubeDataConnection(
            PlasticServer plasticServer,
            int connTimeoutMillisec,
            DnsResolveNameToIp dnsNameToIp,
            out string remoteHostname)
        {
            PlasticTubeConfiguration tubeConfiguration = GetTubeConfiguration();

            CodeTimer ct = new CodeTimer();

            ct.Start("total");

            ct.Start("socketConn");

            // The configured server name is both resolved to an address and passed on as the host
            // name; the port is fixed.
            ReusableTcpClient reusableSocket = ReusableTcpClient.ConnectTo(
                dnsNameToIp.Resolve(tubeConfiguration.Server), 9999,
                tubeConfiguration.Server, connTimeoutMillisec);

            reusableSocket.Client.NoDelay = true;
            ct.Stop("socketConn");

            // The false argument means this stream does not own the socket, so closing it in the
            // finally block leaves reusableSocket open for the caller.
            NetworkStream tubeServerStream = new NetworkStream(
                reusableSocket.Client, false);

            // The SSL stream does not leave its inner stream open, so closing it also closes
            // tubeServerStream. Certificate checks go through TubeSslCertificateValidator.
            SslStream sslTubeServerStream = new SslStream(
                tubeServerStream, false,
                new RemoteCertificateValidationCallback(
                    TubeSslCertificateValidator.Validate));

            PlasticBinaryWriter writer = null;
            BinaryReader reader = null;

            try
            {
                ct.Start("authenticate");
                // The configured server name is the name the server certificate is checked
                // against.
                sslTubeServerStream.AuthenticateAsClient(tubeConfiguration.Server);
                ct.Stop("authenticate");

                writer = new PlasticBinaryWriter(sslTubeServerStream);
                reader = new PlasticBinaryReader(sslTubeServerStream);

                ct.Start("handshake");
                // The Plastic server host is sent as the peer to reach, and the host name in the
                // reply becomes remoteHostname.
                remoteHostname = PerformHandshake(
                    tubeConfiguration, plasticServer.Host, reader, writer);
                mLog.InfoFormat("CreateTubeDataConnection to {0} {1} ms. " +
                    "Connect socket {2} ms. " +
                    "SSL auth {3} ms. " +
                    "Handshake {4} ms. ",
                    plasticServer.Host,
                    ct.Stop("total"),
                    ct.Get("socketConn"),
                    ct.Get("authenticate"),
                    ct.Stop("handshake"));
            }
            catch
            {
                // On any failure the socket is closed before rethrowing, so the caller gets either
                // a handshaked socket or an exception.
                reusableSocket.Close();
                throw;
            }
            finally
            {
                tubeServerStream.Close();
                sslTubeServerStream.Close();
                // The writer is closed only on Windows; the reader is closed whenever it was
                // created.
                if (writer != null &&
                    Codice.Utils.PlatformIdentifier.IsWindows())
                {
                    writer.Close();
                }

                if (reader!=null)
                    reader.Close();
            }

            return reusableSocket;
        }

        static string PerformHandshake(
            PlasticTubeConfiguration tubeConfig,
            string host,
            BinaryReader reader,
            PlasticBinaryWriter writer)
        {
            CodeTimer ct = new CodeTimer();

            ct.Start("total");

            CreateDataConnPacket packet =
                CreateDataConnPacket.Build(
                    tubeConfig.UserName,
                    tubeConfig.Password,
                    host);

            ct.Start("SendTubeLogin");

            packet.Write(writer);
            ct.Stop("SendTubeLogin");

            ct.Start("WaitForLogin");

            // The message type byte is read here because the packet's Read method expects the
            // stream to be positioned just after it.
            TubeMessagesTypes messageType = (TubeMessagesTypes)reader.ReadByte();

            if (!messageType.Equals(TubeMessagesTypes.CREATE_DATA_CONN_RESP))
            {
                throw BuildRemotingException(string.Format(
                    "Can't connect to plastic tube. Unexpected message type {0}",
                    messageType));
            }

            CreateDataConnResponsePacket answerPacket =
                new CreateDataConnResponsePacket();

            answerPacket.Read(reader);
            ct.Stop("WaitForLogin");

            // A well-formed reply with a non-OK result still fails the connection, carrying the
            // server's error text.
            if (!answerPacket.Result.Equals(TubeResultStatus.OK))
            {
                throw BuildRemotingException(string.Format(
                    "Can't establish tube data connection: {0}",
                    answerPacket.ErrorMsg));
            }
            ct.Stop("total");

            mLog.DebugFormat(
                "TubeDataConnection Handshake {0} ms. SendTubeLogin {1} ms. " +
                "WaitForLogin {2} ms",
                ct.Get("total"), ct.Get("SendTubeLogin"), ct.Get("WaitForLogin"));

            return answerPacket.Hostname;
        }

        static PlasticTubeConfiguration GetTubeConfiguration()
        {
            // The explicit configuration takes precedence. Otherwise the file is read on every
            // call, and a missing or invalid file raises TUBE_CONF_UNAVAILABLE.
            if (mTubeConf != null)
                return mTubeConf;

            PlasticTubeConfiguration result =
                PlasticTubeConfigurationReader.ReadConfiguration();

            if (result != null)
                return result;

            throw new CmException("TUBE_CONF_UNAVAILABLE");
        }

        static System.Runtime.Remoting.RemotingException BuildRemotingException(
            string message)
        {
            // This logs the message and returns the exception instead of throwing it, so call
            // sites can write throw BuildRemotingException(...).
            mLog.Error(message);
            return new System.Runtime.Remoting.RemotingException(message);
        }

        static PlasticTubeConfiguration mTubeConf;

        static ILog mLog = LogManager.GetLogger("Tube");
    }
}
