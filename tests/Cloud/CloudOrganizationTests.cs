using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.CloudProvider;
using Codice.CM.Server.UpProvider;
using Codice.CM.Server.WebAdmin;
using Codice.Utils;

using Newtonsoft.Json.Linq;

using Tests.Server;
using Xunit;

using static Tests.Cloud.CloudStorage;

namespace Tests.Cloud
{
    /// <summary>
    /// The cloud edition (Cloud2): an organization created through the Cloud API, its usage, and
    /// the sign-in of its members. The testing licence is a Team Edition one, which refuses the
    /// LDAP mode the members provider needs in a server, so the server's users are those of
    /// users.conf. The API runs on a web host of
    /// the test's own, built by the program's WebServerStart, apart from the static web admin host.
    /// </summary>
    [Collection("ServerConf")]
    public class CloudOrganizationTests
    {
        const string TOKEN = "cloud-token";

        [Fact]
        public void CreateAnOrganizationThroughTheCloudApiAndReadItsUsage()
        {
            using (new OrganizationsScope(string.Empty))
            using (TestServer server = new TestServer(data =>
            {
                data.ServerType = ServerType.Cloud2;
                data.SecurityConfig = TOKEN;
            }, "useorganizations=true\n", false))
            using (CancellationTokenSource stop = new CancellationTokenSource())
            {
                // The groups a new organization gives rights to.
                UserGroupManagement.CreateGroup(new Group("Administrators"), ProviderConfiguration.GetGroupsFile());
                UserGroupManagement.CreateGroup(new Group("Developers"), ProviderConfiguration.GetGroupsFile());

                int port = Tests.Loader.TestClient.GetFreePort();
                Task host = WebServerStart.RunAsync<Startup>(port, Path.Combine(
                    Path.GetDirectoryName(typeof(WebServer).Assembly.Location), "webadmin"),
                    false, true, stop.Token);
                try
                {
                    Tests.Loader.TestClient.WaitUntilListening(port);

                    HttpClient client = new HttpClient() { BaseAddress = new Uri("http://127.0.0.1:" + port) };
                    string create = "{\"id\": 7, \"name\": \"testorg\", \"owner\": \"" + TestServer.OWNER + "\"}";

                    Assert.Equal("Unauthorized", (string)Send(client, HttpMethod.Post, "organizations", create)["error"]["errorCode"]);

                    client.DefaultRequestHeaders.Add("PlasticSCM-Cloud-Key", TOKEN);
                    Assert.Null(Send(client, HttpMethod.Post, "organizations", create)["error"]);

                    // A repository of the organization, made as its owner.
                    OrganizationContext.ExecuteActionForOrganization(org =>
                    {
                        CmCallContext.Current.SetCredentials(new Credentials(
                            new SEID(TestServer.OWNER, false, CryptoServices.GetOneWayCipherPassword(
                                TestServer.PASSWORD, false)), SEIDWorkingMode.UPWorkingMode));
                        ((IRepositoryHandler)ServiceGarage.Get().FindService("RepositoryHandler"))
                            .CreateRepository("orgrep");
                    }, "testorg");

                    JObject usage = Send(client, HttpMethod.Get, "organizations/testorg/usage", null);
                    Assert.Equal("testorg", (string)usage["organizationName"]);
                    Assert.Equal("orgrep", (string)usage["repositories"][0]["name"]);
                }
                finally
                {
                    stop.Cancel();
                    host.Wait();
                }
            }
        }

        /// <summary>
        /// Cloud2 sign-in: the members and their hashed passwords come from the members service,
        /// and a user the Cloud API pushes signs in until the next refresh.
        /// </summary>
        [Fact]
        public void CloudMembersSignInWithTheirOwnPasswordOnly()
        {
            CloudProvider provider = new CloudProvider("testorg", (CloudProvider.IOrganizationMembers)
                Activator.CreateInstance(typeof(CloudProvider).Assembly.GetType(
                    "Codice.CM.Server.CloudProvider.TestOrganizationMembersClient"), "testorg", 2));

            string password = CryptoServices.GetOneWayCipherPassword("secureP@ssW14d_testorg_user_1", false);
            Assert.Equal("testorg_user_1", provider.GetSEID("testorg_user_1", password).Data);
            Assert.Throws<CmException>(() => provider.GetSEID("testorg_user_0", password));

            provider.CreateUser("pushed", password);
            Assert.Equal("pushed", provider.GetSEID("pushed", password).Data);

            provider.Refresh();
            Assert.Throws<CmException>(() => provider.GetSEID("pushed", password));
        }

        static JObject Send(HttpClient client, HttpMethod method, string path, string json)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, "/cloudapi/v1/" + path);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            return JObject.Parse(client.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
        }
    }
}
