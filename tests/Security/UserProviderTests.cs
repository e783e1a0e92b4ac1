/*
 * Builds user providers as the server does for a working mode and checks them from end to end. The
 * user/password test writes its own users and groups files, then checks a right password, a wrong
 * one and group membership. The LDAP test points an LdapSEIDProvider at a local directory server.
 * Both change the process-wide ServerConf, so the class sits in the ServerConf collection, and
 * xUnit runs it one test at a time with the other classes of that collection.
 */
using System.IO;

using Xunit;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.LdapProvider;
using Codice.CM.Server.UpProvider;
using Codice.CM.SEIDInfo;
using Codice.Utils;

namespace Tests.Security
{
    /// <summary>
    /// The user providers as the user info loader builds them for the configured working mode.
    /// </summary>
    [Collection("ServerConf")]
    public class UserProviderTests
    {
        [Fact]
        public void UserPasswordModeChecksPasswordsAndResolvesGroups()
        {
            ServerConf.Initialize();
            ServerConf.Get().SetWorkingModeForTesting(SEIDWorkingMode.UPWorkingMode);

            string usersFile = ProviderConfiguration.GetUsersFilePathForTesting();
            string groupsFile = ProviderConfiguration.GetGroupsFilePathForTesting();
            // Deleting both files first makes the test start with no users or groups, whatever an
            // earlier test left in them.
            File.Delete(usersFile);
            File.Delete(groupsFile);

            UserGroupManagement.CreateUser(new User("alice", "alicepwd"), ProviderConfiguration.GetUsersFile());
            UserGroupManagement.CreateGroup(new Group("developers"), ProviderConfiguration.GetGroupsFile());
            UserGroupManagement.AddUserToGroup("alice", "developers", usersFile, groupsFile);

            // The provider is built as the main provider and then configured from the security
            // config that ServerConf holds for this mode.
            ISEIDProvider provider = UpProvider.BuildAsMainProvider();
            provider.ConfigureProvider(ServerConf.Get().GetSecurityConfig());

            // The password is sent as its one-way cipher, the same form TestServer.SetUser sends;
            // a match gives a SEID whose Data is the user name.
            SEID alice = provider.GetSEID("alice", CryptoServices.GetOneWayCipherPassword("alicepwd", false));
            Assert.Equal("alice", alice.Data);

            // A wrong password ends in a CmException with the invalid-credentials key, not in a
            // null SEID.
            CmException wrong = Assert.Throws<CmException>(() => provider.GetSEID(
                "alice", CryptoServices.GetOneWayCipherPassword("other", false)));
            Assert.Equal("UP_INVALID_CREDENTIALS", wrong.KeyMessage);

            SEID group = provider.GetSEIDFromName("developers", true);
            Assert.True(group.IsGroup);
            // The group found by name must be the only group listed for alice, in that exact form.
            Assert.Equal(new[] { group }, provider.GetSEIDGroups(alice));
        }

        /// <summary>
        /// Needs the slapd that .ci/run starts with tests/Security/slapd/directory.ldif.
        /// </summary>
        [Fact]
        public void LdapModeBindsTheUserAndFindsItsGroup()
        {
            ServerConf.Initialize();
            ServerConf.Get().SetWorkingModeForTesting(SEIDWorkingMode.LDAPWorkingMode);

            // The parameters are turned into the string form the security config holds before they
            // are set on ServerConf.
            string securityConfig = new LdapParameters(
                TypeOfLDAPServer.LDAP.ToString(), "127.0.0.1", LDAP_PORT,
                string.Empty, string.Empty, "example.com").ToString();
            ServerConf.Get().SetSecurityConfigForTesting(securityConfig);

            ISEIDProvider provider = new LdapSEIDProvider();
            provider.ConfigureProvider(ServerConf.Get().GetSecurityConfig());

            try
            {
                // In this mode the password goes through GetCipherPassword, not the one-way form
                // used in user/password mode.
                SEID alice = provider.GetSEID("alice", CryptoServices.GetCipherPassword("alicepwd"));
                Assert.Equal("alice", alice.Data);

                Assert.Throws<CmException>(() => provider.GetSEID(
                    "alice", CryptoServices.GetCipherPassword("other")));

                Assert.Equal(
                    new[] { new SEID("developers", true) },
                    provider.GetSEIDGroups(alice));
            }
            finally
            {
                // The provider is stopped whether or not an assertion fails.
                provider.Stop();
            }
        }

        /// <summary>
        /// Kept as a string, the form LdapParameters takes the port in.
        /// </summary>
        const string LDAP_PORT = "3890";
    }
}
