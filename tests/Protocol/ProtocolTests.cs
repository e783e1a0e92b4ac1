/*
 * Starts the server's plastic protocol endpoints in the test process with only InfoHandler
 * registered, and calls them through client proxies over plain TCP, over SSL with a self-signed
 * certificate, and with LZ4 compression. Other tests check the LZ4 stream directly on a memory
 * stream, the parsing of server URLs, and that a CmException thrown by the handler reaches the
 * client with the same message. xUnit builds a new instance of the class for every test, so the
 * constructor starts fresh endpoints on new free ports before each test and Dispose stops them
 * afterwards. The constructor writes network.conf into its own temp folder and passes that path to
 * StartPlasticProtocolServer.Start, and the proxies' invoker reads the credentials from the call
 * context the constructor creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils.Buffers;

using PlasticPipe;
using PlasticPipe.Certificates;
using PlasticPipe.Client;
using PlasticPipe.PlasticProtocol.Client;
using PlasticPipe.PlasticProtocol.Client.Proxies;
using PlasticPipe.PlasticProtocol.Lz4;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.Server;

using Xunit;

namespace Tests.Protocol
{
    /// <summary>
    /// The server's endpoints started by StartPlasticProtocolServer from a network configuration
    /// on 127.0.0.1, the real StubList with the real InfoHandler, called through the client proxy.
    /// </summary>
    public class ProtocolTests : IDisposable
    {
        public ProtocolTests()
        {
            AuthPerCall.DisableAuthPerCall();
            // The invoker reads credentials from this call context on every call, so it is created
            // before any proxy is used.
            CmCallContext.Current.Set(CmCallContext.Create());

            mTcpPort = Tests.Loader.TestClient.GetFreePort();
            mSslPort = Tests.Loader.TestClient.GetFreePort();

            mConfDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(mConfDir);
            string networkConf = Path.Combine(mConfDir, "network.conf");
            File.WriteAllText(networkConf, string.Format(
                "[{{\"Port\": {0}, \"BindTo\": \"127.0.0.1\"}}," +
                " {{\"Port\": {1}, \"BindTo\": \"127.0.0.1\", \"Security\": \"Ssl\"}}]",
                mTcpPort, mSslPort));

            // Only InfoHandler is registered, and it is the same mInfoHandler object that
            // CmExceptionArrivesAsTheSameException calls directly.
            StubList stubList = new StubList();
            stubList.RegisterHandler("InfoHandler", mInfoHandler);

            // The remoting.conf path points into the temp folder, but no file is written there.
            mServers = StartPlasticProtocolServer.Start(
                stubList, Path.Combine(mConfDir, "remoting.conf"), networkConf, null, null);
        }

        public void Dispose()
        {
            // Each running endpoint is stopped before the folder holding network.conf is deleted.
            foreach (RunningSocketBasedServer server in mServers)
                server.Server.Stop();

            Directory.Delete(mConfDir, true);
        }

        [Fact]
        public void CallOverTcp()
        {
            IInfoHandler info = CreateProxy("plastic://127.0.0.1:" + mTcpPort, null);

            AssertCloseToNow(info.GetUtcTimestamp());
        }

        [Fact]
        public void CallOverSslWithSelfSignedCertificate()
        {
            IInfoHandler info = CreateProxy("ssl://127.0.0.1:" + mSslPort, null);

            // The user is shown the unknown self-signed certificate and accepts it.
            CmServerCertificateException unknownCert =
                Assert.Throws<CmServerCertificateException>(() => info.GetUtcTimestamp());
            // Once the certificate carried by the exception is installed, the same proxy's next
            // call succeeds.
            ServerCertificateInstaller.InstallServerCertificate(unknownCert.Certificate, false);

            AssertCloseToNow(info.GetUtcTimestamp());
        }

        [Fact]
        public void CallWithLz4()
        {
            // The only difference from CallOverTcp is the buffer pool, which turns on LZ4 in the
            // transport.
            IInfoHandler info = CreateProxy(
                "plastic://127.0.0.1:" + mTcpPort, FlexibleBufferPool.Shared);

            DataPacket packet = info.NetworkBenchmarkDownload(1);

            // The argument 1 yields a packet of 1024 * 1024 = 1,048,576 bytes.
            Assert.Equal(1024 * 1024, packet.GetSize());
        }

        [Fact]
        public void AWriteLargerThanOneLz4ChunkIsReadBack()
        {
            // 6 MiB of random bytes from a fixed seed, so every run compresses the same data.
            byte[] data = new byte[6 * 1024 * 1024];
            new Random(7).NextBytes(data);

            MemoryStream wire = new MemoryStream();
            // One stream writes the data into memory; a second stream over the same memory reads
            // it back after the position is reset to 0.
            new PlasticLz4Stream(wire, FlexibleBufferPool.Shared).Write(data, 0, data.Length);

            wire.Position = 0;
            byte[] received = new byte[data.Length];
            // ReadExactly keeps reading until all 6 MiB are filled, so the data must be
            // reassembled across every chunk written.
            new PlasticLz4Stream(wire, FlexibleBufferPool.Shared).ReadExactly(received);

            Assert.Equal(data, received);
        }

        [Fact]
        public void ServerUrlsAreParsedByTheirWholeHostName()
        {
            BuildPlasticServer builder = new BuildPlasticServer();

            // A bare host:port string without a scheme keeps the whole host name, and that host is
            // not taken as a tube.
            PlasticServer server = builder.FromString("tuberose:8087");
            Assert.Equal("tuberose", server.Host);
            Assert.False(server.IsTube);

            // An alternative cloud server set after its URL was looked up is cloud from then on.
            Assert.False(builder.IsCloudUrl("ssl://mycloud.example:8088"));
            builder.SetAlternativeCloudServer("ssl://mycloud.example:8088");
            Assert.True(builder.IsCloudUrl("ssl://mycloud.example:8088"));
        }

        [Fact]
        public void CmExceptionArrivesAsTheSameException()
        {
            IInfoHandler info = CreateProxy("plastic://127.0.0.1:" + mTcpPort, null);

            // The message from a direct call on the local handler is the one the remote call must
            // reproduce.
            CmException local = Assert.Throws<CmException>(
                () => mInfoHandler.ExecuteAdminCommand("nonsense"));
            CmException remote = Assert.Throws<CmException>(
                () => info.ExecuteAdminCommand("nonsense"));

            Assert.Equal(local.Message, remote.Message);
        }

        static IInfoHandler CreateProxy(string url, FlexibleBufferPool lz4BufferPool)
        {
            PlasticServer server = new BuildPlasticServer().FromString(url);

            ClientTransport transport = ClientTransport.Create(
                new SslSupportedByServer(),
                new CallContextMsgSupportByServer(),
                lz4BufferPool,
                new DnsResolveNameToIp(),
                5000,
                null);

            return (IInfoHandler)ProxyCreator.Create(
                "InfoHandler", server, new InvokeWithCallContextCreds(transport));
        }

        static void AssertCloseToNow(long utcTimestamp)
        {
            // The ticks are read as UTC; a difference under one minute either way passes.
            TimeSpan difference = DateTime.UtcNow - new DateTime(utcTimestamp, DateTimeKind.Utc);
            Assert.True(Math.Abs(difference.TotalMinutes) < 1, difference.ToString());
        }

        /// <summary>
        /// Sends each call with the credentials of the current call context.
        /// </summary>
        class InvokeWithCallContextCreds : IInvokeMethod
        {
            internal InvokeWithCallContextCreds(ClientTransport transport)
            {
                mTransport = transport;
            }

            void IInvokeMethod.Invoke(
                PlasticServer server, PlasticMethods method,
                INetworkMessage msg, INetworkMessage response)
            {
                mTransport.InvokeMethod(
                    server, method, CmCallContext.Current.GetCredentials(), msg, response);
            }

            ulong IInvokeMethod.GetSentBytes() { return 0; }

            ulong IInvokeMethod.GetRecvBytes() { return 0; }

            readonly ClientTransport mTransport;
        }

        readonly InfoHandler mInfoHandler = new InfoHandler();
        readonly List<RunningSocketBasedServer> mServers;
        readonly int mTcpPort;
        readonly int mSslPort;
        readonly string mConfDir;
    }
}
