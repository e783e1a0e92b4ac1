/*
 * Gives the configuration controllers the paths of the server's configuration files. Most paths
 * come from properties or methods of ServerConf.Get(). The users, groups and webadmin files are
 * joined to ServerPath.Get(), while the lock and merge rules files sit in
 * ServerPath.GetConfigFolder(). Each call resolves the path again; nothing is cached.
 */
using System.IO;
using Codice.CM.Common;
using Codice.CM.Server;

namespace WebAdmin.Configuration.Controllers
{
    static class ConfigurationFiles
    {
        internal static string GetServerConfFilePath()
        {
            return ServerConf.Get().ServerConfigFile;
        }

        internal static string GetRemotingConfFilePath()
        {
            return ServerConf.Get().RemotingConfigFile;
        }

        internal static string GetNetworkConfFilePath()
        {
            return ServerConf.Get().NetworkConfigFile;
        }

        internal static string GetDbConfFilePath()
        {
            return ServerConf.Get().GetDbConfFilePath();
        }

        internal static string GetJetConfFilePath()
        {
            // Returns GetFsConfFilePath, whatever the method's own name suggests.
            return ServerConf.Get().GetFsConfFilePath();
        }

        internal static string GetUpUsersFilePath()
        {
            return Path.Combine(ServerPath.Get(), "users.conf");
        }

        internal static string GetUpGroupsFilePath()
        {
            return Path.Combine(ServerPath.Get(), "groups.conf");
        } 

        internal static string GetWebAdminFilePath()
        {
            return Path.Combine(ServerPath.Get(), "webadmin.conf");
        }

        internal static string GetLockConfFilePath()
        {
            return Path.Combine(ServerPath.GetConfigFolder(), "lock.conf");
        }

        internal static string GetMergeRulesConfFilePath()
        {
            return Path.Combine(ServerPath.GetConfigFolder(), "mergerules.conf");
        }
    }
}
