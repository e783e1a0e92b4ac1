#if LOADER_IN_BUILD
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;

using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.Server;

using Tests.Jet;
using Xunit;

namespace Tests.Loader
{
    [Collection("ServerConf")]
    public class ProxyTests
    {
        /// <summary>
        /// The caching server started by the proxy subcommand in console mode gets a file's data
        /// from an upstream server (the item and info handlers over a Jet store) and serves it.
        /// </summary>
        [Fact]
        public void ProxyServesFileDataFromTheUpstreamServer()
        {
            string cachePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            using (JetStore jet = new JetStore())
            using (new ServerFolder())
            using (ConsoleScope console = new ConsoleScope())
            {
                RepositoryInfo rep = RepositoryStoreFactory.Get().CreateRepository(
                    "proxyrep", null, RepId.Invalid, jet.Owner);
                RepositoryStoreFactory.Get().RegisterNewRepository(rep, null, RepId.Invalid);

                ObjectData fileData = new ObjectData();
                fileData.FIdObject = 7000;
                fileData.Segment = 0;
                fileData.DataType = RevisionDataType.DataInDB;
                fileData.bLast = true;
                fileData.Data = Encoding.UTF8.GetBytes("cached file content");
                DataStoreFactory.GetBlobStore().SaveFilesData(rep.Id, new List<ObjectData>() { fileData });

                int upstreamPort = TestClient.GetFreePort();
                StubList upstreamStubs = new StubList();
                upstreamStubs.RegisterHandler("InfoHandler", new InfoHandler());
                upstreamStubs.RegisterHandler("ItemHandler", new ItemHandler());
                List<RunningSocketBasedServer> upstream = StartPlasticProtocolServer.StartEndpoints(
                    upstreamStubs, new List<NetworkConfiguration.EndPoint>() {
                        new NetworkConfiguration.EndPoint() { Port = upstreamPort, BindTo = "127.0.0.1" } });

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
                    RepositoryInfo remoteRep = new RepositoryInfo();
                    remoteRep.Id = rep.Id;
                    remoteRep.Name = rep.Name;
                    remoteRep.Server = "127.0.0.1:" + upstreamPort;

                    DataPacket packet = cache.GetObjectsData(remoteRep,
                        new LongArray(new long[] { 7000 }), new EnumDataType[] { EnumDataType.enData },
                        new ULongArray(new ulong[] { 0 }));

                    PacketFileReader reader = packet.GetReader();
                    PacketFileReader.FileData read = reader.ReadFileData();
                    Assert.Equal(7000, read.objId);
                    Assert.Equal("cached file content", Encoding.UTF8.GetString(read.Data));
                    Assert.NotEmpty(Directory.GetFiles(cachePath, "*", SearchOption.AllDirectories));
                }
                finally
                {
                    console.Feed(proxy, "shutdown");
                    Assert.True(proxy.Join(30000), console.Output);

                    foreach (RunningSocketBasedServer server in upstream)
                        server.Server.Stop();
                    File.Delete(ServerFolder.PathOf("plasticcached.network.conf"));
                }

                Assert.Equal(0, exitCode);
            }

            Directory.Delete(cachePath, true);
        }
    }
}
#endif
