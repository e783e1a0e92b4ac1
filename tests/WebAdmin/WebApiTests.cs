/*
 * Tests of the web admin's JSON API that go over real HTTP to a host shared by the "WebHost" xUnit
 * collection. Each test builds repository state directly through server handlers and logs in with
 * POST /api/v1/login to get a bearer token. It then checks routes by status code and by text in
 * the response body. The helpers Send, Text and Json block on each call with .Result, and Send
 * rewrites single quotes as double quotes so JSON bodies can be written inline. The profile tests
 * and the cloud test change files and static server state, and each puts them back in a finally
 * block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.WebAdmin;
using Tests.Server;
using Xunit;

namespace Tests.WebAdmin
{
    /// <summary>
    /// The JSON Web API under /api/v1, called over HTTP as the web UI and the mergebots call it:
    /// a users.conf user logs in for a token that every other call carries.
    /// </summary>
    [Collection("WebHost")]
    public class WebApiTests
    {
        /// <summary>
        /// xUnit passes in the host that every test class in the "WebHost" collection shares, so
        /// repository names must differ from test to test.
        /// </summary>
        public WebApiTests(WebAdminHost host)
        {
            mHost = host;
        }

        [Fact]
        public void AUserLogsInAndBrowsesLabelsAndDiffsARepository()
        {
            // Server-side setup runs as the owner user. The HTTP calls below authenticate on their
            // own, through the login route.
            mHost.Server.SetUser(TestServer.OWNER);
            RepositoryInfo rep = mHost.Server.CreateRepository("webapi");
            long mainId = mHost.Server.Get<IBranchHandler>("BranchHandler").GetMainBranch(rep.Id).Id;
            // Starts from changeset 0, adds readme.txt and checks it in on main. The returned id
            // is used later for the label and for the changeset diff.
            long cset = new ChangesetBuilder(mHost.Server.Get<IItemHandler>("ItemHandler"), rep.Id, 0)
                .Add("readme.txt", "hello web\n").CheckIn(mainId, "first").CreatedChangesetId;

            // Before any login, a request with no token gets 401, and so does a login with a wrong
            // password.
            HttpClient client = mHost.NewClient();
            Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("/api/v1/repos").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized,
                Send(client, HttpMethod.Post, "/api/v1/login", "{'user':'owner','password':'bad'}").StatusCode);

            // Json asserts that the login succeeded before the accessToken property is read.
            string token = Json(Send(client, HttpMethod.Post, "/api/v1/login",
                "{'user':'owner','password':'secret'}")).GetProperty("accessToken").GetString();
            // A default header, so every later request on this client carries the token.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            Assert.Contains("\"webapi\"", Text(client, "/api/v1/repos"));
            Assert.Contains("\"/main\"", Text(client, "/api/v1/repos/webapi/branches"));

            // The item lookup returns the revision id that the raw-data route below needs.
            int revision = Json(client.GetAsync("/api/v1/repos/webapi/branch/main/items/readme.txt").Result)
                .GetProperty("revision").GetInt32();
            Assert.Equal("hello web\n", Text(client, "/api/v1/repos/webapi/revisions/" + revision + "/data"));

            // Creates a label and then reads it back to check that it points at the checked-in
            // changeset.
            Assert.Equal(HttpStatusCode.OK, Send(client, HttpMethod.Post, "/api/v1/repos/webapi/labels",
                "{'name':'BL001','changeset':" + cset + "}").StatusCode);
            Assert.Equal(cset, Json(client.GetAsync("/api/v1/repos/webapi/labels/BL001").Result)
                .GetProperty("changeset").GetInt64());

            Assert.Contains("readme.txt", Text(client, "/api/v1/repos/webapi/diff/changeset/" + cset));

            // Uses a fresh client without the token. Text asserts success, so this web UI page
            // must answer without a bearer token.
            Assert.Contains("data-version=", Text(mHost.NewClient(), "/webui/repos/webapi"));
        }

        /// <summary>
        /// Every reading route answers 200 with JSON naming what was set up, a changeset that does not
        /// exist answers 404; a merge-to of the task branch lands on main.
        /// </summary>
        [Fact]
        public void TheReadingRoutesAnswerWithWhatWasSetUpAndAMergeToLands()
        {
            // The setup below gives "first" on main and a branch "task" started from it. It adds
            // "second" on task, which changes readme.txt, an attribute "status" set to "open" on
            // task, and a code review that targets task.
            mHost.Server.SetUser(TestServer.OWNER);
            RepositoryInfo rep = mHost.Server.CreateRepository("webread");
            IBranchHandler branches = mHost.Server.Get<IBranchHandler>("BranchHandler");
            IItemHandler items = mHost.Server.Get<IItemHandler>("ItemHandler");
            long mainId = branches.GetMainBranch(rep.Id).Id;
            long first = new ChangesetBuilder(items, rep.Id, 0)
                .Add("readme.txt", "one\n").CheckIn(mainId, "first").CreatedChangesetId;
            BranchInfo task = new BranchInfo("task");
            task.RepId = rep.Id;
            task.ParentBranch = mainId;
            task.Changeset = first;
            long taskId = branches.CreateBranch(task).Id;
            long second = new ChangesetBuilder(items, rep.Id, first)
                .Change("readme.txt", "one\ntwo\n").CheckIn(taskId, "second").CreatedChangesetId;
            IAttributeHandler attributes = mHost.Server.Get<IAttributeHandler>("AttributeHandler");
            AttributeInfo status = new AttributeInfo();
            status.Name = "status";
            attributes.AddAttributesToObjects(rep.Id, attributes.CreateAttribute(rep.Id, status).Id,
                new LongArray(new long[] { taskId }), new string[] { "open" });
            ReviewInfo review = new ReviewInfo();
            review.Title = "review task";
            review.TargetId = taskId;
            review.TargetType = ObjectType.Branch;
            long reviewId = mHost.Server.Get<IReviewHandler>("ReviewHandler").CreateReview(rep.Id, review).Id;

            HttpClient client = mHost.NewClient();
            // Logs in as the owner and stores the token as the default Authorization header.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Json(Send(client,
                HttpMethod.Post, "/api/v1/login", "{'user':'owner','password':'secret'}")).GetProperty("accessToken").GetString());
            // Puts label BL1 on "first", so the label history route below finds only that
            // changeset.
            Assert.Equal(HttpStatusCode.OK, Send(client, HttpMethod.Post, "/api/v1/repos/webread/labels",
                "{'name':'BL1','changeset':" + first + "}").StatusCode);
            // Reads the revision of readme.txt as of "second", which is the revision the annotate
            // route reads.
            int revision = Json(client.GetAsync("/api/v1/repos/webread/changeset/" + second + "/items/readme.txt").Result)
                .GetProperty("revision").GetInt32();

            // Each pair holds a path under /api/v1/ and a substring its body must contain. The
            // main history and the BL1 history reach only "first", while the history at "second"
            // shows "second". The find query and the "main%2Ftask" segment are percent-encoded, so
            // the branch path stays one path segment. The mergeto and profile routes are only
            // checked for a JSON object or array opener.
            string[][] expected = {
                new[] { "repos/webread/branch/main/history/readme.txt", "first" },
                new[] { "repos/webread/changeset/" + second + "/history/readme.txt", "second" },
                new[] { "repos/webread/label/BL1/history/readme.txt", "first" },
                new[] { "repos/webread/revisions/" + revision + "/annotate", "second" },
                new[] { "repos/webread/changesets", "second" },
                new[] { "repos/webread/changesets/" + second, "second" },
                new[] { "repos/webread/labels", "BL1" },
                new[] { "repos/webread/attributes/status/branch/main/task", "open" },
                new[] { "repos/webread/codereviews?filter=All", "review task" },
                new[] { "repos/webread/codereview/" + reviewId, "review task" },
                new[] { "repos/webread/find?query=find+branch+where+name%3D%27task%27", "/main/task" },
                new[] { "repos/webread/findbrancheswithreviews?reviewConditions=&branchConditions=", "review task" },
                new[] { "repos/webread/mergeto/allowed/main/task?to=main", "{" },
                new[] { "repos/webread/mergeto/main%2Ftask/main", "{" },
                new[] { "users/owner/profile", "{" },
                new[] { "users/profiletemplate", "[" },
                new[] { "user", "owner" },
            };
            // Failures are gathered instead of asserted one at a time, so a single run reports
            // every broken route with its status and body.
            string failures = "";
            foreach (string[] pair in expected)
            {
                HttpResponseMessage response = client.GetAsync("/api/v1/" + pair[0]).Result;
                string body = response.Content.ReadAsStringAsync().Result;
                if (response.StatusCode != HttpStatusCode.OK || !body.Contains(pair[1]))
                    failures += pair[0] + " " + (int)response.StatusCode + ": " + body + "\n";
            }
            Assert.True(failures == "", failures);
            // The test takes changeset 999 to be absent. Both the 404 status and the wording of
            // the error body are checked.
            HttpResponseMessage missing = client.GetAsync("/api/v1/repos/webread/changesets/999").Result;
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Contains("The changeset 999 was not found.", missing.Content.ReadAsStringAsync().Result);

            // Merges /main/task into /main. The new changeset number must be above "second" and
            // must equal main's head as the branch handler reports it, which shows the merge
            // landed on main.
            JsonElement merged = Json(Send(client, HttpMethod.Post, "/api/v1/repos/webread/mergeto",
                "{'sourceType':'Branch','source':'/main/task','destination':'/main','comment':'merged'}"));
            Assert.True(merged.GetProperty("changesetNumber").GetInt32() > second, merged.ToString());
            Assert.Equal(merged.GetProperty("changesetNumber").GetInt32(), branches.GetMainBranch(rep.Id).Changeset);
        }

        [Fact]
        public void AUserPatchesItsOwnProfileButNotAnotherUsersProfile()
        {
            // Writes a profile template with one string field, email, under the storage folder.
            // The quotes are swapped so the JSON can be written with single quotes.
            string template = Path.Combine(ServerPath.GetStorageFolder(), "profiles", "profiletemplate.conf");
            Directory.CreateDirectory(Path.GetDirectoryName(template));
            File.WriteAllText(template, "[{'name':'email','displayName':'Email','type':'string'}]".Replace('\'', '"'));
            try
            {
                HttpClient client = mHost.NewClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Json(Send(client,
                    HttpMethod.Post, "/api/v1/login", "{'user':'owner','password':'secret'}")).GetProperty("accessToken").GetString());

                // A fresh Guid makes the email unique to this run, so the DoesNotContain check
                // cannot pass or fail because of values left from earlier runs.
                string email = Guid.NewGuid() + "@mail.example";
                Assert.Contains(email, Json(Send(client, HttpMethod.Patch,
                    "/api/v1/users/owner/profile", "{'email':'" + email + "'}")).ToString());
                // Patching another user's profile must fail with any non-success status, and that
                // profile must not pick up the value.
                Assert.False(Send(client, HttpMethod.Patch,
                    "/api/v1/users/other/profile", "{'email':'" + email + "'}").IsSuccessStatusCode);
                Assert.DoesNotContain(email, Text(client, "/api/v1/users/other/profile"));
            }
            finally
            {
                // Deleting the template in finally keeps it from reaching the other tests on the
                // shared host.
                File.Delete(template);
            }
        }

        [Fact]
        public void APlainValueForAProfileGroupIsRefused()
        {
            string template = Path.Combine(ServerPath.GetStorageFolder(), "profiles", "profiletemplate.conf");
            Directory.CreateDirectory(Path.GetDirectoryName(template));
            // The template has a group "slack" with one string item "user", and the calls below
            // log in as the user "other".
            File.WriteAllText(template, "[{'name':'slack','type':'group','items':[{'name':'user','type':'string'}]}]".Replace('\'', '"'));
            try
            {
                HttpClient client = mHost.NewClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Json(Send(client,
                    HttpMethod.Post, "/api/v1/login", "{'user':'other','password':'secret'}")).GetProperty("accessToken").GetString());

                // A nested object for the group is accepted and echoed back. A plain string for
                // the same group must get 400.
                Assert.Contains("me", Json(Send(client, HttpMethod.Patch,
                    "/api/v1/users/other/profile", "{'slack':{'user':'me'}}")).ToString());
                Assert.Equal(HttpStatusCode.BadRequest, Send(client, HttpMethod.Patch,
                    "/api/v1/users/other/profile", "{'slack':'me'}").StatusCode);
            }
            finally
            {
                File.Delete(template);
            }
        }

        [Fact]
        public void ASingleBranchOrLabelShowsItsOwnOwnerToAnotherUser()
        {
            // The repository and the label are created as the owner. The client then switches to
            // the other user, who must still see the owner reported on each object.
            mHost.Server.SetUser(TestServer.OWNER);
            RepositoryInfo rep = mHost.Server.CreateRepository("webowner");
            long mainId = mHost.Server.Get<IBranchHandler>("BranchHandler").GetMainBranch(rep.Id).Id;
            long cset = new ChangesetBuilder(mHost.Server.Get<IItemHandler>("ItemHandler"), rep.Id, 0)
                .Add("readme.txt", "owned\n").CheckIn(mainId, "first").CreatedChangesetId;

            HttpClient client = mHost.NewClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Json(Send(client,
                HttpMethod.Post, "/api/v1/login", "{'user':'owner','password':'secret'}")).GetProperty("accessToken").GetString());
            Assert.Equal(HttpStatusCode.OK, Send(client, HttpMethod.Post, "/api/v1/repos/webowner/labels",
                "{'name':'BL1','changeset':" + cset + "}").StatusCode);

            // Replacing the Authorization header switches this client to the other user's token.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Json(Send(client,
                HttpMethod.Post, "/api/v1/login", "{'user':'other','password':'secret'}")).GetProperty("accessToken").GetString());
            // Covers the main-branch route, the single-branch route and the single-label route.
            // Each one must report TestServer.OWNER in its "owner" property.
            foreach (string path in new string[] { "main-branch", "branches/main", "labels/BL1" })
                Assert.Equal(TestServer.OWNER, Json(client.GetAsync("/api/v1/repos/webowner/" + path).Result)
                    .GetProperty("owner").GetString());
        }

        [Fact]
        public void AnItemOfABranchLabelOrChangesetThatDoesNotExistIsNotFound()
        {
            mHost.Server.SetUser(TestServer.OWNER);
            mHost.Server.CreateRepository("webmissing");

            HttpClient client = mHost.NewClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Json(Send(client,
                HttpMethod.Post, "/api/v1/login", "{'user':'owner','password':'secret'}")).GetProperty("accessToken").GetString());

            // A missing branch, a missing label and a changeset given as a new Guid. The item
            // request under each must answer 404.
            foreach (string spec in new string[] { "branch/nobranch", "label/nolabel", "changeset/" + Guid.NewGuid() })
                Assert.Equal(HttpStatusCode.NotFound,
                    client.GetAsync("/api/v1/repos/webmissing/" + spec + "/items/readme.txt").Result.StatusCode);
        }

        /// <summary>
        /// The Cloud API runs on a Cloud2 server: its host needs organizations.conf, and callers
        /// carry the token of server.conf's SecurityConfig in the cloud key header. It gets a host of
        /// its own (the static one serves the admin site), and the organizations are read afresh.
        /// </summary>
        [Fact]
        public void TheCloudApiAnswersOnlyRequestsThatCarryTheCloudKey()
        {
            // One registry line whose name and id come back as acme and 7 in the JSON expected
            // below.
            string organizationsFile = Path.Combine(ServerPath.Get(), "organizations.conf");
            File.WriteAllText(organizationsFile, "acme:7:enabled\n");
            // Without this reset, the registry would keep the empty result it read before the file
            // existed.
            ReadOrganizationsAgain();
            // The security config value becomes the key that callers must send in the cloud key
            // header.
            ServerConf.Get().SetSecurityConfigForTesting("cloud-key");
            CancellationTokenSource stop = new CancellationTokenSource();
            try
            {
                // Runs a separate web server on a free port, and the stop token shuts it down in
                // finally.
                int port = Tests.Loader.TestClient.GetFreePort();
                Task host = WebServerStart.RunAsync<Startup>(
                    port, Path.Combine(AppContext.BaseDirectory, "webadmin"), false, true, stop.Token);
                // Checks that the host task has not faulted once the port is listening. The
                // exception text serves as the failure message.
                Tests.Loader.TestClient.WaitUntilListening(port);
                Assert.False(host.IsFaulted, host.Exception?.ToString());

                HttpClient client = new HttpClient() { BaseAddress = new Uri("http://127.0.0.1:" + port) };
                // GetStringAsync throws on a non-success status, so here the request without the
                // key comes back as a success response whose body contains "Unauthorized".
                Assert.Contains("\"Unauthorized\"", client.GetStringAsync("/cloudapi/v1/organizations/acme").Result);

                client.DefaultRequestHeaders.Add("PlasticSCM-Cloud-Key", "cloud-key");
                // With the key header set, the body must match this JSON exactly.
                Assert.Equal("{\"name\":\"acme\",\"id\":7}",
                    client.GetStringAsync("/cloudapi/v1/organizations/acme").Result);
            }
            finally
            {
                // Stops the host and deletes the file, then re-reads the registry so acme is gone.
                // It also clears the provider and the security config so that later tests see no
                // cloud state.
                stop.Cancel();
                File.Delete(organizationsFile);
                ReadOrganizationsAgain();
                OrganizationContext.SetOrganizationsProvider(null);
                ServerConf.Get().SetSecurityConfigForTesting(null);
            }
        }

        /// <summary>
        /// The registry is read once per process; the test servers before this one found no file.
        /// </summary>
        static void ReadOrganizationsAgain()
        {
            // Sets the private static flag mbIsInitialized to false, so the next use of
            // Organizations reads organizations.conf again. If the field is renamed, GetField
            // returns null and this line throws a NullReferenceException.
            typeof(Organizations).GetField("mbIsInitialized",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, false);
        }

        /// <summary>
        /// Sends the body as UTF-8 application/json after turning every single quote into a double
        /// quote, so values in it cannot contain apostrophes. It returns the response whatever its
        /// status.
        /// </summary>
        static HttpResponseMessage Send(HttpClient client, HttpMethod method, string url, string json)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, url);
            request.Content = new StringContent(json.Replace('\'', '"'), Encoding.UTF8, "application/json");
            return client.SendAsync(request).Result;
        }

        /// <summary>
        /// Asserts a success status, with the url and body as the failure message, and returns the
        /// body text.
        /// </summary>
        static string Text(HttpClient client, string url)
        {
            HttpResponseMessage response = client.GetAsync(url).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, url + ": " + body);
            return body;
        }

        /// <summary>
        /// Asserts a success status and then parses the body, returning its root element for
        /// property lookups.
        /// </summary>
        static JsonElement Json(HttpResponseMessage response)
        {
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, body);
            return JsonDocument.Parse(body).RootElement;
        }

        /// <summary>
        /// The shared host: it exposes the test server for direct setup and makes HTTP clients
        /// pointed at the web admin.
        /// </summary>
        readonly WebAdminHost mHost;
    }
}
