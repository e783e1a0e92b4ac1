using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.UpProvider;
using Codice.Utils;

using PlasticPipe;

using SecurityManager.License;
using SecurityManager.Tokens;

namespace Tests.Server
{
    /// <summary>
    /// A server started as LoaderApp starts it: configuration files in a temp folder (server.conf,
    /// a Jet store in jet.conf, a network.conf listening on 127.0.0.1 on a free port), the data
    /// layer, the licence check in the code's testing mode, the handler wiring of
    /// LoaderConfigStorer and SystemRunner.Init. Calls reach it through the real client proxies.
    /// </summary>
    internal class TestServer : IDisposable
    {
        internal const string OWNER = "owner";
        internal const string OTHER = "other";
        internal const string PASSWORD = "secret";

        internal TestServer(
            Action<ServerConfigData> configure = null, string jetConfLines = "", bool login = true,
            DbConfig dbConfig = null)
        {
            ServerConf.UnitTesting = true;
            ResetAuditLog();

            mDir = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mDir);

            Port = Tests.Loader.TestClient.GetFreePort();

            ConfigFiles files = new ConfigFiles();
            files.ServerConfigFile = Path.Combine(mDir, "server.conf");
            files.RemotingConfigFile = Path.Combine(mDir, "remoting.conf");
            files.NetworkConfigFile = Path.Combine(mDir, "network.conf");
            files.DbConfFile = Path.Combine(mDir, "db.conf");
            files.FsConfFile = Path.Combine(mDir, "jet.conf");

            ServerConfigData data = new ServerConfigData();
            data.Language = "en";
            data.WorkingMode = SEIDWorkingMode.UPWorkingMode.ToString();
            data.EnableDevOps = false;
            configure?.Invoke(data);
            ServerConfigDataFile.Save(files.ServerConfigFile, data);

            // A db.conf alone makes the server store its data in SQL; otherwise a jet.conf.
            if (dbConfig != null)
                DbConfigStore.Save(files.DbConfFile, dbConfig);
            else
                File.WriteAllText(files.FsConfFile,
                    "basepath=" + Path.Combine(mDir, "jet") + Environment.NewLine + jetConfLines);
            File.WriteAllText(files.NetworkConfigFile, string.Format(
                "[{{\"Port\": {0}, \"BindTo\": \"127.0.0.1\"}}]", Port));

            File.Delete(ProviderConfiguration.GetUsersFilePathForTesting());
            File.Delete(ProviderConfiguration.GetGroupsFilePathForTesting());
            // An empty groups file, as the provider leaves when it is built.
            ProviderConfiguration.GetGroupsFile();
            UserGroupManagement.CreateUser(new User(OWNER, PASSWORD), ProviderConfiguration.GetUsersFile());
            UserGroupManagement.CreateUser(new User(OTHER, PASSWORD), ProviderConfiguration.GetUsersFile());

            ServerConf.Initialize(files);
            // Reload, as a Jet backend another test started in this process would win Initialize.
            if (dbConfig != null)
                Datalayer.Reload();
            else
                Datalayer.Initialize();
            LicenseFeaturesChecker.CheckTeamEditionConfig(ServerConf.Get());
            ServerConf.Get().InitPortsWithoutRemoting(Port, Tests.Loader.TestClient.GetFreePort());

            LdapAuthPerCall ldapAuthPerCall = new LdapAuthPerCall();
            SecurityManager.AuthPerCall authPerCall = new SecurityManager.AuthPerCall(
                ldapAuthPerCall, SecurityManager.Cloud1MinimumRequiredVersion.Build());
            PlasticPipe.Server.AuthPerCall.SetAuthPerCallDelegates(
                authPerCall.RunRemoting, authPerCall.RunPlaticProto);

            mRunner = new SystemRunner(
                LoaderConfigStorer.Load(), false, false, false, false,
                ldapAuthPerCall, null, null);
            mRunner.Init(false, null, null);

            if (login)
                SetUser(OWNER);
        }

        internal readonly int Port;
        internal string Dir { get { return mDir; } }

        /// <summary>
        /// The client proxy the program builds for a server URL and a handler name.
        /// </summary>
        internal T Get<T>(string handlerName)
        {
            PlasticServer server = new BuildPlasticServer().FromString(
                "plastic://127.0.0.1:" + Port);

            return (T)ServiceLocator.GetRemoteService(server, typeof(T), handlerName);
        }

        internal RepositoryInfo CreateRepository(string name)
        {
            return Get<IRepositoryHandler>("RepositoryHandler").CreateRepository(name);
        }

        /// <summary>
        /// Logs the user in as a client does (its SEID from the server for its password); the
        /// next calls of this thread are made as that user.
        /// </summary>
        internal void SetUser(string name)
        {
            CmCallContext.Current.Set(CmCallContext.Create());

            SEID seid = Get<ISecurityHandler>("SecurityHandler").GetSEID(
                name, CryptoServices.GetOneWayCipherPassword(PASSWORD, false));

            CmCallContext.Current.SetCredentials(
                new Credentials(seid, SEIDWorkingMode.UPWorkingMode));
        }

        public void Dispose()
        {
            mRunner.CleanUp();
            Datalayer.CloseAllConnections();
            ServerConf.UnitTesting = false;

            try
            {
                Directory.Delete(mDir, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// The audit log is one per process, and LoaderApp stops it for good at shutdown; a server
        /// started by a test begins with none, as a new process does.
        /// </summary>
        internal static void ResetAuditLog()
        {
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(Codice.Audit.Log).GetField("mLogEntries", flags).SetValue(null, null);
            typeof(Codice.Audit.Log).GetField("mFinished", flags).SetValue(null, false);
        }

        readonly SystemRunner mRunner;
        readonly string mDir;
    }
}
