/*
 * Each test starts its own TestServer, creates triggers through the TriggerHandler proxy with
 * Create, then drives the server action they watch: a check-in through ChangesetBuilder, or a new
 * branch through CreateBranch. It then checks what the trigger left behind: a refused check-in, a
 * file written by shell commands, the trigger list, an answer to a hand-built version-one protocol
 * message, or an HTTP POST caught by a local HttpListener. The server is disposed at the end of
 * each test, so no trigger or repository carries over to the next test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe;
using PlasticPipe.PlasticProtocol.Client.Proxies;
using PlasticPipe.PlasticProtocol.Messages;

using Tests.Server;

using Xunit;

namespace Tests.Triggers
{
    /// <summary>
    /// Triggers created through the client proxy of a server started by the test, run by the
    /// server around check-in and branch creation: shell commands and a web trigger.
    /// </summary>
    [Collection("ServerConf")]
    public class TriggerTests
    {
        [Fact]
        public void FailingBeforeCheckinTriggerRefusesTheCheckin()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("refused");
                IItemHandler items = server.Get<IItemHandler>("ItemHandler");
                // Both check-ins below go on this main branch.
                long mainId = server.Get<IBranchHandler>("BranchHandler").GetMainBranch(rep.Id).Id;

                // A before-checkin trigger that echoes its standard input with cat and exits with
                // 3. The test expects that exit code to make the server refuse the check-in. The
                // filter /a.* limits the trigger to paths that start with /a.
                Create(server, EnumTriggerType.checkin, EnumTriggerEventType.before,
                    "cat; exit 3", 0, "/a.*");

                // The filter does not match b.txt, so this check-in passes.
                long cset = new ChangesetBuilder(items, rep.Id, 0)
                    .Add("b.txt", "b\n").CheckIn(mainId, "b").CreatedChangesetId;

                // This builder is given the changeset the first check-in created, where the first
                // builder got 0. Only a.txt matches the filter, so only this check-in must fail.
                CmBeforeTriggerException error = Assert.Throws<CmBeforeTriggerException>(() =>
                    new ChangesetBuilder(items, rep.Id, cset).Add("a.txt", "a\n").CheckIn(mainId, "a"));
                // The output of the script is its standard input: the items of the check-in.
                Assert.Contains("AD /a.txt#br:/main", error.Message);
            }
        }

        [Fact]
        public void AfterCreateBranchTriggersRunInPositionOrderWithTheVariables()
        {
            using (TestServer server = new TestServer())
            {
                // GetTempFileName creates the file empty, so both commands can write to it, and
                // the finally block removes it even when an assertion fails.
                string file = Path.GetTempFileName();
                try
                {
                    // This trigger is created first but has position 2. It appends the whole
                    // environment to the file.
                    Create(server, EnumTriggerType.mkbranch, EnumTriggerEventType.after,
                        "env >> " + file, 2, null);
                    // Position 1 truncates the file with >. If env had run first, this > would
                    // have overwritten its output and the variable checks would fail. So text that
                    // starts with "first" and still holds the variables shows that position, not
                    // creation order, decides the run order.
                    Create(server, EnumTriggerType.mkbranch, EnumTriggerEventType.after,
                        "echo first > " + file, 1, null);

                    CreateBranch(server, "task");

                    string text = File.ReadAllText(file);
                    Assert.StartsWith("first", text);
                    // The output of env holds the variables the server set for the trigger: the
                    // short branch name, and the full name under /main.
                    Assert.Contains("PLASTIC_BRANCH_NAME=task", text);
                    Assert.Contains("PLASTIC_FULL_BRANCH_NAME=/main/task", text);
                }
                finally
                {
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void ListAndDeleteTriggers()
        {
            using (TestServer server = new TestServer())
            {
                ITriggerHandler triggers = server.Get<ITriggerHandler>("TriggerHandler");
                // Position 0 makes Create name this trigger t1, and the list check below looks for
                // that name.
                TriggerInfo created = Create(server, EnumTriggerType.mklabel,
                    EnumTriggerEventType.before, "true", 0, null);

                Assert.Contains(triggers.GetTriggerList(EnumTriggerType.mklabel,
                    EnumTriggerEventType.before), t => t.Name == "t1" && t.Path == "true");

                triggers.DeleteTrigger(created);
                // The trigger is deleted with the TriggerInfo that CreateTrigger returned, after
                // which no trigger of this type and event remains.
                Assert.Empty(triggers.GetTriggerList(
                    EnumTriggerType.mklabel, EnumTriggerEventType.before));
            }
        }

        [Fact]
        public void GetTriggerOfMessageVersionOneFindsTheTrigger()
        {
            using (TestServer server = new TestServer())
            {
                Create(server, EnumTriggerType.mklabel, EnumTriggerEventType.before, "true", 1, null);

                // The GetTrigger request is built by hand with Version 1 rather than through an
                // ITriggerHandler method. Its type, subtype and position match the trigger created
                // above.
                GetTriggerMessage request = new GetTriggerMessage();
                request.Version = 1;
                request.TriggerType = EnumTriggerType.mklabel;
                request.TriggerSubtype = EnumTriggerEventType.before;
                request.Position = 1;
                TriggerInfoResponseMessage response = new TriggerInfoResponseMessage();

                // The handler proxy is also an IPlasticProtocolProxy. Its invoke method sends the
                // message to a server built from the same URL that TestServer.Get uses, and the
                // response is read afterwards.
                IPlasticProtocolProxy proxy = (IPlasticProtocolProxy)server.Get<ITriggerHandler>("TriggerHandler");
                proxy.GetInvokeMethod().Invoke(
                    new BuildPlasticServer().FromString("plastic://127.0.0.1:" + server.Port),
                    PlasticMethods.GetTrigger, request, response);

                Assert.Equal("t1", response.Trigger.Name);
            }
        }

        [Fact]
        public void WebTriggerPostsTheVariablesToItsUrl()
        {
            using (TestServer server = new TestServer())
            using (HttpListener listener = new HttpListener())
            {
                // The prefix uses a free port and ends in "/", because HttpListener prefixes must
                // end that way.
                string url = "http://127.0.0.1:" + Tests.Loader.TestClient.GetFreePort() + "/hook/";

                listener.Prefixes.Add(url);
                listener.Start();
                // A pool thread waits for a single request, so the trigger's call can be accepted
                // while the test thread creates the branch. It closes the response and returns the
                // method and the body.
                Task<string> body = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    string result = new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.Close();
                    return context.Request.HttpMethod + " " + result;
                });

                Create(server, EnumTriggerType.mkbranch, EnumTriggerEventType.after,
                    "webtrigger " + url, 0, null);
                CreateBranch(server, "web");

                // The wait is capped at 30 seconds, so a trigger that never posts fails the test
                // instead of hanging it. The body carries the variables as JSON.
                Assert.True(body.Wait(TimeSpan.FromSeconds(30)));
                Assert.StartsWith("POST ", body.Result);
                Assert.Contains("\"PLASTIC_FULL_BRANCH_NAME\":\"/main/web\"", body.Result);
            }
        }

        static TriggerInfo Create(TestServer server, EnumTriggerType type,
            EnumTriggerEventType eventType, string command, int position, string filter)
        {
            TriggerInfo info = new TriggerInfo();
            // The name is "t" plus the position, with 0 mapped to 1: position 2 gives t2, and
            // position 0 gives t1.
            info.Name = "t" + (position == 0 ? 1 : position);
            info.Type = type;
            info.EventType = eventType;
            info.Path = command;
            info.Filter = filter;
            info.Position = position;
            return server.Get<ITriggerHandler>("TriggerHandler").CreateTrigger(info);
        }

        static void CreateBranch(TestServer server, string name)
        {
            // Every call creates a repository named branches, and each test here calls this once
            // per server.
            RepositoryInfo rep = server.CreateRepository("branches");
            IBranchHandler branches = server.Get<IBranchHandler>("BranchHandler");

            BranchInfo branch = new BranchInfo(name);
            branch.RepId = rep.Id;
            // Making main the parent gives the full name /main/<name> that the tests check.
            branch.ParentBranch = branches.GetMainBranch(rep.Id).Id;
            branches.CreateBranch(branch);
        }
    }
}
