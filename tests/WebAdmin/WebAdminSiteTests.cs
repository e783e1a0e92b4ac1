/*
 * These tests drive the web admin site against a live server. The WebAdminHost fixture starts one
 * TestServer and the WebServer on a free port, and the classes in the WebHost collection share it.
 * Tests that need an admin go through SignIn, which registers the password and logs in; after
 * that, the client's cookie container carries the session. Post lifts the antiforgery token out of
 * a form page, so each post first needs a GET of its form. Tests that need devops templates write
 * them under the server path and delete that folder in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

using Codice.CM.Server;
using Codice.CM.Server.Devops;
using Codice.CM.Server.UpProvider;
using Codice.CM.Server.WebAdmin;
using Tests.Server;
using Xunit;

namespace Tests.WebAdmin
{
    /// <summary>
    /// The web host the server starts, on 127.0.0.1 and a free port, beside a test server (temp
    /// config, users.conf users, Jet store) whose handlers the Web API calls. One host per process:
    /// WebServer keeps a single static instance, so the test classes share this fixture.
    /// </summary>
    public class WebAdminHost : IDisposable
    {
        public readonly string BaseUrl;
        internal readonly TestServer Server;

        public WebAdminHost()
        {
            // The TestServer comes first, so the configuration and datalayer that the web handlers
            // call into are ready before the site starts.
            Server = new TestServer();

            // A webadmin.conf left in the server path by an earlier host is removed, so this host
            // does not start from it.
            File.Delete(Path.Combine(ServerPath.Get(), "webadmin.conf"));

            int port = Tests.Loader.TestClient.GetFreePort();
            BaseUrl = "http://127.0.0.1:" + port;
            WebServer.Start(port, true, false);
            // This call blocks until the port accepts connections, so the first request cannot
            // race the start.
            Tests.Loader.TestClient.WaitUntilListening(port);
        }

        public void Dispose()
        {
            // Only the TestServer is disposed, which closes its connections and deletes its temp
            // folder.
            Server.Dispose();
        }

        public HttpClient NewClient()
        {
            // Each client has its own cookie container, which keeps the sessions of different
            // clients apart. Redirects are not followed, so tests can assert the 302 answer and
            // read its Location.
            HttpClientHandler handler = new HttpClientHandler()
            {
                CookieContainer = new CookieContainer(),
                AllowAutoRedirect = false
            };
            return new HttpClient(handler) { BaseAddress = new Uri(BaseUrl) };
        }
    }

    /// <summary>
    /// xUnit builds one WebAdminHost for every class in the WebHost collection and passes it to
    /// their constructors.
    /// </summary>
    [CollectionDefinition("WebHost")]
    public class WebHostCollection : ICollectionFixture<WebAdminHost>
    {
    }

    [Collection("WebHost")]
    public class WebAdminSiteTests
    {
        public WebAdminSiteTests(WebAdminHost host)
        {
            mHost = host;
        }

        [Fact]
        public void RegisterLogInAndSaveANetworkPortChange()
        {
            HttpClient admin = SignIn();

            HttpResponseMessage page = admin.GetAsync("/configuration/network").Result;
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            string html = page.Content.ReadAsStringAsync().Result;
            Assert.Contains("TCP ports", html);

            // The save sets the first TCP port to 8099, bound to any address, with no overridden
            // host name. A redirect answer means the form passed validation.
            HttpResponseMessage saved = Post(admin, "/configuration/network/save", html,
                new Dictionary<string, string>()
                {
                    { "TcpPorts[0].PortNumber", "8099" },
                    { "TcpPorts[0].BindTo", "any" },
                    { "OverriddenHostName", "" },
                });
            Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);

            string reloaded = admin.GetAsync("/configuration/network").Result
                .Content.ReadAsStringAsync().Result;
            // The page read back after the save shows 8099 as the field's value.
            Assert.Contains("value=\"8099\"", reloaded);

            // A second client starts with empty cookies. A wrong password returns the login page
            // with its error, while the password SignIn registered redirects and then opens the
            // admin page.
            HttpClient other = mHost.NewClient();
            Assert.Contains("Invalid login attempt", LogIn(other, "wrong")
                .Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.Redirect, LogIn(other, "s3cret").StatusCode);
            Assert.Equal(HttpStatusCode.OK, other.GetAsync("/configuration/network").Result.StatusCode);
        }

        [Fact]
        public void APortRowRemovedWithAnInvalidNumberDoesNotBlockTheSave()
        {
            HttpClient admin = SignIn();

            // Row 0 has an empty number but is flagged deleted, and row 1 is valid. The expected
            // redirect shows that a deleted row's number does not block the save.
            HttpResponseMessage saved = Post(admin, "/configuration/network/save",
                admin.GetAsync("/configuration/network").Result.Content.ReadAsStringAsync().Result,
                new Dictionary<string, string>()
                {
                    { "TcpPorts[0].PortNumber", "" },
                    { "TcpPorts[0].IsDeleted", "true" },
                    { "TcpPorts[1].PortNumber", "8099" },
                    { "TcpPorts[1].BindTo", "any" },
                });
            Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        }

        [Fact]
        public void TheNewMergebotAndPlugPagesOpenWithNoTypeStored()
        {
            HttpClient admin = SignIn();

            // With no types stored, the pages for a new mergebot, a new trunkbot mergebot and a
            // new plug must still load.
            foreach (string path in new string[] {
                "/devops/mergebots/new/", "/devops/mergebots/new/trunkbot", "/devops/plugs/new" })
                Assert.Equal(HttpStatusCode.OK, admin.GetAsync(path).Result.StatusCode);
        }

        [Fact]
        public void TheNewPlugPageChecksTheConnection()
        {
            HttpClient admin = SignIn();
            // Type templates are read from the devops folder under the server path. The folder is
            // deleted in finally, so later tests start without it.
            string devops = Path.Combine(ServerPath.Get(), "devops");
            Directory.CreateDirectory(devops);
            File.WriteAllText(Path.Combine(devops, "plug.json"), "[{'name':'url','type':'string'}]");
            try
            {
                // This post registers a custom plug type named slack, whose template declares one
                // string field, url.
                Post(admin, "/devops/plugs/types/custom/new", admin.GetAsync("/devops/plugs/types/custom/new").Result
                    .Content.ReadAsStringAsync().Result, new Dictionary<string, string>() { { "DisplayName", "slack" },
                    { "Type", "Notifier" }, { "CommandLine", "/bin/true" }, { "TemplateFile", Path.Combine(devops, "plug.json") } });

                // The connection check posts the new plug's fields, url among them, for the slack
                // type and expects a JSON answer with a success flag.
                string answer = Post(admin, "/devops/plugs/new/checkconnection?plugTypeName=slack",
                    admin.GetAsync("/devops/plugs/new/slack").Result.Content.ReadAsStringAsync().Result,
                    new Dictionary<string, string>() { { "DisplayName", "ok-chat" }, { "url", "http://chat" } })
                    .Content.ReadAsStringAsync().Result;
                Assert.Contains("\"success\":true", answer);
            }
            finally
            {
                Directory.Delete(devops, true);
            }
        }

        [Fact]
        public void AdminPagesSendAnonymousVisitorsToTheLogin()
        {
            HttpResponseMessage response = mHost.NewClient().GetAsync("/configuration/network").Result;

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.StartsWith("/account/login", response.Headers.Location.PathAndQuery);
        }

        [Fact]
        public void EveryAdminPageRenders()
        {
            HttpClient admin = SignIn();
            // The group devs gives the group pages below an existing target.
            UserGroupManagement.CreateGroup(
                new Codice.CM.Server.UpProvider.Group("devs"), ProviderConfiguration.GetGroupsFile());

            // The first mergebot type and plug type, added on their pages to an empty devops
            // folder, and a plug, with a template of every field kind.
            string devops = Path.Combine(ServerPath.Get(), "devops");
            Directory.CreateDirectory(devops);
            // Each row holds the new-type page, the type name and the template path. Both types
            // are added before their template files are written, and each add must redirect.
            foreach (string[] type in new string[][] {
                new[] { "/devops/mergebottypes/custom/new", "trunkbot", "bot.json" },
                new[] { "/devops/plugs/types/custom/new", "slack", "plug.json" } })
            {
                HttpResponseMessage added = Post(admin, type[0], admin.GetAsync(type[0]).Result.Content
                    .ReadAsStringAsync().Result, new Dictionary<string, string>() { { "DisplayName", type[1] },
                    { "Type", "Notifier" }, { "CommandLine", "/bin/true" }, { "TemplateFile", Path.Combine(devops, type[2]) } });
                Assert.Equal(HttpStatusCode.Redirect, added.StatusCode);
            }
            // A stored plug named chat, of the slack type, backs the /devops/plugs/chat/edit page.
            PlugConfigStorage.SavePlug(devops, new PlugConfig() { Name = "chat",
                Type = PlugType.Notifier, Plug = "slack", Configuration = "{}" });
            // These are the field kinds both templates use. The bot template also nests them in a
            // string field with items and in a group.
            string inputs = "{'name':'url','type':'string'},{'name':'pwd','type':'password'}," +
                "{'name':'on','type':'bool'},{'name':'n','type':'int'},{'name':'to','type':'email'}";
            File.WriteAllText(Path.Combine(devops, "plug.json"), "[" + inputs + "]");
            File.WriteAllText(Path.Combine(devops, "bot.json"), "[{'name':'s','type':'plastic_server'}," +
                "{'name':'k','type':'user_api_key'},{'name':'c','type':'notifier_plug'}," +
                "{'name':'p','type':'profile_field'},{'name':'e','type':'string','items':[" + inputs +
                "]},{'name':'g','type':'group','items':[" + inputs + "]}]");

            try
            {
                foreach (string path in new string[] { "/account", "/configuration",
                    "/configuration/network/renderport?type=ssl-port&id=1",
                    "/configuration/authentication", "/configuration/authentication/change-mode",
                    "/configuration/authentication/add-user", "/configuration/authentication/user/owner",
                    "/configuration/authentication/add-group", "/configuration/authentication/group/devs",
                    "/configuration/authentication/group/devs/add-user",
                    "/configuration/authentication/group/devs/add-group",
                    "/configuration/storage", "/configuration/storage/migration",
                    "/configuration/advanced", "/configuration/advanced/trigger-variable?id=1",
                    "/configuration/audit", "/configuration/security",
                    "/configuration/lock-rules", "/configuration/lock-rules/render-rule?id=1",
                    "/configuration/merge-rules", "/configuration/merge-rules/render-rule",
                    "/configuration/merge-rules/render-atribute-matching?matchingPrefix=m",
                    "/support", "/license", "/monitor", "/monitor/active-method-calls",
                    "/monitor/performance-counters", "/devops/intro", "/devops/dashboard",
                    "/devops/dashboard/daily-report/bot/1", "/devops/mergebots",
                    "/devops/mergebots/new/trunkbot", "/devops/mergebottypes/custom/new",
                    "/devops/mergebottypes/custom/edit/trunkbot", "/devops/mergebots/types/trunkbot/info",
                    "/devops/plugs", "/devops/plugs/new/slack", "/devops/plugs/chat/edit",
                    "/devops/plugs/types/custom/new", "/devops/plugs/types/custom/slack/edit",
                    "/devops/plugs/types/slack/info", "/devops/api-keys", "/devops/keys/user/new" })
                {
                    // Every page must answer OK, and the path goes into the message so a failure
                    // names the page.
                    HttpStatusCode status = admin.GetAsync(path).Result.StatusCode;
                    Assert.True(status == HttpStatusCode.OK, path + " answers " + status);
                }
            }
            finally
            {
                Directory.Delete(devops, true);
            }
        }

        [Fact]
        public void SaveTheAuditLevel()
        {
            HttpClient admin = SignIn();
            // The audit log path lies in the test server's temp folder, which Dispose deletes.
            string logFile = Path.Combine(mHost.Server.Dir, "audit.log");

            HttpResponseMessage saved = Post(admin, "/configuration/audit/save",
                admin.GetAsync("/configuration/audit").Result.Content.ReadAsStringAsync().Result,
                new Dictionary<string, string>() { { "Level", "Level2" }, { "LogFile", logFile } });
            Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);

            // Following the redirect's Location, the audit page must show Level2 selected and the
            // saved log file path.
            string page = admin.GetAsync(saved.Headers.Location).Result
                .Content.ReadAsStringAsync().Result;
            Assert.Contains("selected=\"selected\" value=\"Level2\"", page);
            Assert.Contains("value=\"" + logFile + "\"", page);
        }

        /// <summary>
        /// Needs the slapd that .ci/run starts with tests/Security/slapd/directory.ldif.
        /// </summary>
        [Fact]
        public void LdapTestConnectionBindsWithTheGivenPassword()
        {
            HttpClient admin = SignIn();
            string page = admin.GetAsync("/configuration/authentication").Result
                .Content.ReadAsStringAsync().Result;

            // Both alice's right password and a wrong one are tried against the directory on port
            // 3890. The first must answer success, and the second must return the LDAP
            // INVALID_CREDENTIALS error.
            foreach (string password in new string[] { "alicepwd", "other" })
            {
                string answer = Post(admin, "/configuration/authentication/test-connection", page,
                    new Dictionary<string, string>() { { "Server", "127.0.0.1" }, { "Port", "3890" },
                    { "Domain", "example.com" }, { "ServerType", "LDAP" }, { "UserName", "alice" },
                    { "Password", password } }).Content.ReadAsStringAsync().Result;
                Assert.Contains(password == "alicepwd" ? "\"success\":true" : "INVALID_CREDENTIALS", answer);
            }
        }

        /// <summary>
        /// Registering sets the admin password, and logging in then leaves the session cookies in
        /// this client.
        /// </summary>
        HttpClient SignIn()
        {
            HttpClient admin = mHost.NewClient();
            Register(admin, "s3cret");
            LogIn(admin, "s3cret");
            return admin;
        }

        void Register(HttpClient client, string password)
        {
            string form = client.GetAsync("/account/register").Result.Content.ReadAsStringAsync().Result;

            HttpResponseMessage response = Post(client, "/account/register", form,
                new Dictionary<string, string>()
                {
                    { "Password", password },
                    { "ConfirmPassword", password },
                    { "RememberMe", "true" },
                });

            // A redirect after the post means the register form was accepted.
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        }

        /// <summary>
        /// The login form is fetched only for its token. The answer is returned unchecked, so
        /// callers can assert both failed and successful logins.
        /// </summary>
        HttpResponseMessage LogIn(HttpClient client, string password)
        {
            string form = client.GetAsync("/account/login").Result.Content.ReadAsStringAsync().Result;

            return Post(client, "/account/login", form,
                new Dictionary<string, string>() { { "Password", password } });
        }

        static HttpResponseMessage Post(
            HttpClient client, string url, string formPage, Dictionary<string, string> fields)
        {
            // The token is read from the hidden field's HTML, and the pattern only matches this
            // exact order of name, type and value.
            Match token = Regex.Match(formPage,
                "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
            Assert.True(token.Success, "the page has no antiforgery token");

            // The token is added to the caller's own dictionary, which is then posted as a
            // URL-encoded form.
            fields["__RequestVerificationToken"] = token.Groups[1].Value;
            return client.PostAsync(url, new FormUrlEncodedContent(fields)).Result;
        }

        readonly WebAdminHost mHost;
    }
}
