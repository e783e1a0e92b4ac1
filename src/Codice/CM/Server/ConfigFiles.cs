using System.IO;

namespace Codice.CM.Server
{
    /// <summary>
    /// Config file paths, each defaulting to a fixed file name under the server path.
    /// </summary>
    public class ConfigFiles
    {
        const string SERVER_CONFIG_FILE_NAME = "server.conf";
        const string REMOTING_CONFIG_FILE_NAME = "remoting.conf";
        const string NETWORK_CONFIG_FILE_NAME = "network.conf";
        const string DB_CONFIG_FILE_NAME = "db.conf";
        const string FS_CONFIG_FILE_NAME = "jet.conf";
        const string WEBADMIN_CONFIG_FILE_NAME = "webadmin.conf";

        /// <summary>
        /// The web admin file has no instance setting; only its static default exists.
        /// </summary>
        public ConfigFiles()
        {
            mServerConfigFile = DefaultServerConfigFile;
            mRemotingConfigFile = DefaultRemotingConfigFile;
            mNetworkConfigFile = DefaultNetworkConfigFile;
            mDbConfFile = DefaultDbConfFile;
            mFsConfFile = DefaultFsConfFile;
        }

        /// <summary>
        /// Defaults are recomputed on each read, so they follow the current server path.
        /// </summary>
        public static string DefaultServerConfigFile
        {
            get{return Path.Combine(GetAppPath(), SERVER_CONFIG_FILE_NAME);}
        }

        public string ServerConfigFile
        {
            get {return mServerConfigFile;}
            set {mServerConfigFile = value;}
        }

        public string RemotingConfigFile
        {
            get {return mRemotingConfigFile;}
            set {mRemotingConfigFile = value;}
        }

        public string NetworkConfigFile
        {
            get {return mNetworkConfigFile;}
            set {mNetworkConfigFile = value;}
        }

        public static string DefaultRemotingConfigFile
        {
            get{return Path.Combine(GetAppPath(), REMOTING_CONFIG_FILE_NAME);}
        }

        public static string DefaultNetworkConfigFile
        {
            get{return Path.Combine(GetAppPath(), NETWORK_CONFIG_FILE_NAME);}
        }

        public string DbConfFile
        {
            get {return mDbConfFile;}
            set {mDbConfFile = value;}
        }

        public string FsConfFile
        {
            get {return mFsConfFile;}
            set {mFsConfFile = value;}
        }

        public static string DefaultDbConfFile
        {
            get{return Path.Combine(GetAppPath(), DB_CONFIG_FILE_NAME);}
        }

        public static string DefaultFsConfFile
        {
            get{return Path.Combine(GetAppPath(), FS_CONFIG_FILE_NAME);}
        }

        public static string DefaultWebAdminConfFile
        {
            get{return Path.Combine(GetAppPath(), WEBADMIN_CONFIG_FILE_NAME);}
        }

        static string GetAppPath()
        {
            return ServerPath.Get();
        }

        string mServerConfigFile;
        string mRemotingConfigFile;
        string mNetworkConfigFile;
        string mDbConfFile;
        string mFsConfFile;
    }
}
