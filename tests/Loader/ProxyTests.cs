using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;

using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.Server;

using Xunit;

namespace Tests.Loader
{
    [Collection("ServerConf")]
    public class ProxyTests
    {
        /// <summary>
        /// The caching server started by the proxy subcommand in console mode takes a data request
        /// for a repository of an upstream server and asks that server for its licence first. The
        /// code's testing licence is a Team edition one, which the proxy refuses to serve from:
        /// the data download stays behind that check.
        /// </summary>
        [Fact]
        public void ProxyAsksTheUpstreamServerAndRefusesATeamEditionLicence()
        {
            ServerConf.UnitTesting = true;
            string cachePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            using (new ServerFolder())
            using (ConsoleScope console = new ConsoleScope())
            {
                int upstreamPort = TestClient.GetFreePort();
                string upstreamNetworkConf = cachePath + "-upstream.conf";
                File.WriteAllText(upstreamNetworkConf, string.Format(
                    "[{{\"Port\": {0}, \"BindTo\": \"127.0.0.1\"}}]", upstreamPort));
                StubList upstreamStubs = new StubList();
                upstreamStubs.RegisterHandler("InfoHandler", new InfoHandler());
                upstreamStubs.RegisterHandler("ReplicationHandler", new ReplicationHandler());
                List<RunningSocketBasedServer> upstream = StartPlasticProtocolServer.Start(
                    upstreamStubs, upstreamNetworkConf + ".remoting", upstreamNetworkConf, null, null);

                int proxyPort = TestClient.GetFreePort();
                File.WriteAllText(ServerFolder.PathOf("plasticcached.network.conf"), string.Format(
                    "[{{\"Port\": {0}, \"BindTo\": \"127.0.0.1\"}}]", proxyPort));

                int exitCode = -1;
                Thread proxy = new Thread(() => exitCode = LoaderApp.Main(new string[] {
                    "proxy", "--console", "--cachepath=" + cachePath }));
                proxy.Start();

                try
                {
                    Assert.True(console.WaitForOutput("plasticcached daemon up", 30000), console.Output);

                    CmCallContext.Current.Set(CmCallContext.Create());
                    ICacheHandler cache = (ICacheHandler)TestClient.CreateProxy("CacheHandler", proxyPort);
                    // As a client on another machine names it: the upstream server is not this one.
                    RepositoryInfo rep = RepositoryInfo.CreateRepositoryInfoFromNetwork(
                        new RepId(1, 1), "default", "127.0.0.1:" + upstreamPort, Guid.NewGuid(), null);

                    Exception refused = Assert.ThrowsAny<Exception>(() => cache.GetObjectsData(rep,
                        new LongArray(new long[] { 7000 }), new EnumDataType[] { EnumDataType.enData },
                        new ULongArray(new ulong[] { 0 })));
                    Assert.Contains("doesn't have an Enterprise Edition license", refused.Message);
                }
                finally
                {
                    console.Feed(proxy, "shutdown");
                    Assert.True(proxy.Join(30000), console.Output);

                    foreach (RunningSocketBasedServer server in upstream)
                        server.Server.Stop();
                    File.Delete(ServerFolder.PathOf("plasticcached.network.conf"));
                    File.Delete(upstreamNetworkConf);
                    ServerConf.UnitTesting = false;
                }

                Assert.Equal(0, exitCode);
            }

            Directory.Delete(cachePath, true);
        }
    }
}
