/*
 * Runs the configure, umtool and adminpwd subcommands in-process through LoaderApp.Main and checks
 * both their return codes and the files they leave in the server folder. Each test runs inside a
 * ServerFolder scope, which deletes those files first, so every test starts with none of them and
 * the folder is put back afterwards.
 */
using System.IO;

using Codice.CM.Loader;
using Codice.CM.Server;
using Codice.Utils;
using Xunit;

namespace Tests.Loader
{
    /// <summary>
    /// The subcommands run through LoaderApp.Main with their arguments, on the configuration files
    /// of the server folder.
    /// </summary>
    [Collection("ServerConf")]
    public class SubcommandTests
    {
        [Fact]
        public void ConfigureWritesLanguageUserModeAndPort()
        {
            using (new ServerFolder())
            using (new ConsoleScope())
            {
                // Four arguments after configure return 0 and write the language and working mode
                // to server.conf and the port to network.conf.
                Assert.Equal(0, LoaderApp.Main(new string[] {
                    "configure", "--language=en", "--workingmode=UPWorkingMode", "--port=8087" }));

                ServerConfigData data = ServerConfigDataFile.Load(ServerFolder.PathOf("server.conf"));
                Assert.Equal("en", data.Language);
                Assert.Equal("UPWorkingMode", data.WorkingMode);
                Assert.Contains("8087", File.ReadAllText(ServerFolder.PathOf("network.conf")));
            }
        }

        [Fact]
        public void ConfigureRefusesAWrongArgumentCount()
        {
            using (new ServerFolder())
            using (new ConsoleScope())
            {
                // The extra --sslport argument makes Main return -1.
                Assert.Equal(-1, LoaderApp.Main(new string[] {
                    "configure", "--language=en", "--workingmode=UPWorkingMode", "--port=8087",
                    "--sslport=8088" }));

                // Loading server.conf still gives an object, but its Language is null, which shows
                // that the refused call saved nothing.
                Assert.Null(ServerConfigDataFile.Load(ServerFolder.PathOf("server.conf")).Language);
            }
        }

        [Fact]
        public void UmToolCreatesAndListsUsersAndGroups()
        {
            using (new ServerFolder())
            using (ConsoleScope console = new ConsoleScope())
            {
                Assert.Equal(0, LoaderApp.Main(new string[] { "umtool", "createuser", "alice", "alicepwd" }));
                // cg and autg are the short umtool commands: the first creates the group, the
                // second adds alice to it.
                Assert.Equal(0, LoaderApp.Main(new string[] { "umtool", "cg", "developers" }));
                Assert.Equal(0, LoaderApp.Main(new string[] { "umtool", "autg", "alice", "developers" }));
                Assert.Equal(0, LoaderApp.Main(new string[] { "umtool", "listusers" }));
                Assert.Contains("alice", console.Output);

                // Only the output printed after this point is searched next, so the alice printed
                // by listusers cannot satisfy the next check.
                int listed = console.Output.Length;
                Assert.Equal(0, LoaderApp.Main(new string[] { "umtool", "listmembersfromgroup", "developers" }));
                Assert.Contains("alice", console.Output.Substring(listed));
                // createuser given a name but no password returns -1.
                Assert.Equal(-1, LoaderApp.Main(new string[] { "umtool", "createuser", "bob" }));
            }
        }

        [Fact]
        public void AdminPwdWritesTheCipheredPasswordToWebAdminConf()
        {
            using (new ServerFolder())
            using (new ConsoleScope())
            {
                string webAdminConf = ServerFolder.PathOf("webadmin.conf");

                // A new install: the empty webadmin.conf the build copies beside the executable.
                File.WriteAllText(webAdminConf, string.Empty);
                // Started on the empty webadmin.conf written just above.
                Assert.Equal(0, LoaderApp.Main(new string[] { "adminpwd", "--pwd=s3cret" }));

                string content = File.ReadAllText(webAdminConf);
                Assert.StartsWith("adminpass:", content);
                // The text after the adminpass: prefix is ciphered, and GetClearPassword turns it
                // back into s3cret.
                Assert.Equal("s3cret", CryptoServices.GetClearPassword(content.Substring("adminpass:".Length)));
            }
        }
    }
}
