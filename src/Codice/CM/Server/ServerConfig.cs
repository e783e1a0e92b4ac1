/*
 * ServerConf keeps one process-wide instance that wraps a ServerConfigData and answers
 * configuration queries. Most queries read fields directly; others parse "yes"/"true" strings,
 * apply defaults or cache a derived value on first use. The instance comes from one of several
 * static initializers: the server and remoting config files, defaults when those are missing,
 * caller-supplied data with a cloud storage provider, or test settings. Get falls back to defaults
 * when no initializer has run. Initializers build FrontendConfig and TransactionTimeoutConfig over
 * the same data object after it is set, and Reload swaps in new data but resets only some cached
 * values. ServerPath resolves the executable, storage and config folders, and ServerConfWriter
 * writes the server config and port endpoints to disk.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

using PlasticPipe.Tube;

using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Server.Configuration;
using Codice.LogWrapper;


namespace Codice.CM.Server
{
   public class ServerConf
   {
      public static bool UnitTesting = false;

      /// <summary>
      /// Only the Initialize overload that takes an ICloudStorageConfigurationProvider sets the
      /// provider. Instances from every other initializer throw NotSupportedException here and in
      /// GetCloudStorageSasConfiguration.
      /// </summary>
      public Codice.CM.Common.CloudStorageConfiguration GetCloudStorageConfiguration(
         Codice.CM.Common.RepId repId)
      {
        if (mStorageConfigurationProvider == null)
            throw new System.NotSupportedException(
                "Cloud storage configuration is not supported on this server");

        return mStorageConfigurationProvider.GetStorageConfiguration(repId);
      }

      /// <summary>
      /// Only mData is replaced. FrontendConfig and TransactionTimeoutConfig objects built earlier
      /// keep the data object they were given, and the cached working mode is not re-parsed.
      /// </summary>
      public void InitForTesting()
      {
         mData = new ServerConfigData();
      }

      public Codice.CM.Common.CloudStorageSasConfiguration GetCloudStorageSasConfiguration(
         Codice.CM.Common.RepId repId, Codice.CM.Common.CloudStorageAccessModes accessMode)
      {
         if (mStorageConfigurationProvider == null)
            throw new System.NotSupportedException(
                "Cloud storage SAS configuration is not supported on this server");

         return mStorageConfigurationProvider.GetStorageSasConfiguration(repId, accessMode);
      }

      /// <summary>
      /// These stay null until InitPorts, InitPortsWithoutRemoting or the cloud Initialize sets
      /// them. The cloud overload leaves Port null, and InitPortsWithoutRemoting leaves
      /// FrontendPort untouched.
      /// </summary>
      public PortConf Port { get { return mPort; } }
      public PortConf SslPort { get { return mSslPort; } }
      public PortConf FrontendPort { get { return mFrontendPort; } }
      public string CloudRoleUrl { get { return mCloudRoleUrl; } }

      public void InitPortsWithoutRemoting(int port, int sslPort)
      {
         mPort = new PortConf(port);
         mSslPort = new PortConf(sslPort);
      }

      /// <summary>
      /// Creates ConfigFiles on demand, so this and GetFsConfFilePath also work on instances whose
      /// initializer set no config files.
      /// </summary>
      public string GetDbConfFilePath()
      {
         if (mConfigFiles == null)
         {
            mConfigFiles = new ConfigFiles();
         }

         return mConfigFiles.DbConfFile;
      }

      public string GetFsConfFilePath()
      {
         if (mConfigFiles == null)
         {
            mConfigFiles = new ConfigFiles();
         }

         return mConfigFiles.FsConfFile;
      }

      /// <summary>
      /// These dereference mConfigFiles without creating it. On an instance from the parameterless
      /// Initialize they throw until GetDbConfFilePath or GetFsConfFilePath has created it.
      /// </summary>
      public string ServerConfigFile { get { return mConfigFiles.ServerConfigFile; } }
      public string RemotingConfigFile { get { return mConfigFiles.RemotingConfigFile; } }
      public string NetworkConfigFile { get { return mConfigFiles.NetworkConfigFile; } }

      public bool IsServerNameSet()
      {
         return !string.IsNullOrEmpty(mData.ServerName);
      }

      public bool IsMultiInstanceServer()
      {
         return mData.IsMultiInstanceServer;
      }

      /// <summary>
      /// A null or empty configured name falls back to the machine name.
      /// </summary>
      public string GetServerName()
      {
         if (!IsServerNameSet())
            return System.Environment.MachineName;

         return mData.ServerName;
      }

      public string GetNodeName()
      {
         return mData.NodeName;
      }

      public string GetApmApiKey()
      {
         return mData.ApmApiKey;
      }

      public string GetApmServerName()
      {
         return mData.ApmServerName;
      }

      public string GetLanguage()
      {
         return mData.Language;
      }

      public int GetAuditLogLevel()
      {
         return mData.AuditLogLevel;
      }

      /// <summary>
      /// A relative name such as "logs\audit.log" is resolved against the folder of the executing
      /// assembly, not against the current directory.
      /// </summary>
      public string GetAuditLogFile()
      {
         if (Path.IsPathRooted(mData.AuditLogFile))
            return mData.AuditLogFile;

         // Relative path of audit log file
         return Path.Combine(ServerPath.Get(), mData.AuditLogFile);
      }

      public bool CreateDefaultRep()
      {
         return mData.CreateDefaultRep;
      }

      public bool StartWebAdminTool()
      {
         return mData.StartWebAdminTool;
      }

      public int GetWebAdminToolPort()
      {
         return mData.WebAdminToolPort;
      }

      public bool EnableDevOps()
      {
         return mData.EnableDevOps;
      }

      public int GetWebSocketServerPort()
      {
         return mData.WebSocketServerPort;
      }

      public string GetWebSocketServerCertificatePath()
      {
         return mData.WebSocketServerCertificatePath;
      }

      public string GetWebSocketServerCertificatePassword()
      {
         return mData.WebSocketServerCertificatePassword;
      }

      public bool EnableMultiFileMerge()
      {
         return mData.EnableMultiFileMerge;
      }

      /// <summary>
      /// Returns the value just assigned, not the previous one.
      /// </summary>
      public bool SetEnableMultiFileMergeForTesting(bool value)
      {
         return mData.EnableMultiFileMerge = value;
      }

      public bool IsEnterpriseSetup()
      {
         return mData.IsEnterpriseSetup;
      }

      /// <summary>
      /// Returns the enum parsed when the instance was initialized, reloaded or changed by
      /// SetWorkingModeForTesting. Writing mData.WorkingMode directly does not change it.
      /// </summary>
      public SEIDWorkingMode GetSEIDWorkingMode()
      {
         return mSEIDWorkingMode;
      }

      public string GetCloudConfigPath()
      {
         return mData.CloudConfigPath;
      }

      public string GetLocalUserForImports()
      {
         return mData.LocalUserForImports;
      }

      public bool EnableLeaveConnectionsOpen()
      {
         return mData.LeaveConnectionsOpen;
      }

      public bool EnableDeleteOrganizationData()
      {
         return mData.DeleteOrganizationData;
      }

      /// <summary>
      /// The match is exact and case-sensitive against the enum member names. Null, empty or
      /// unknown text falls back to NameWorkingMode, so "ldapworkingmode" gives NameWorkingMode.
      /// </summary>
      static SEIDWorkingMode GetSEIDWorkingMode(string workingMode)
      {
         if (workingMode == SEIDWorkingMode.LDAPWorkingMode.ToString())
            return SEIDWorkingMode.LDAPWorkingMode;

         if (workingMode == SEIDWorkingMode.ADWorkingMode.ToString())
            return SEIDWorkingMode.ADWorkingMode;

         if (workingMode == SEIDWorkingMode.NameWorkingMode.ToString())
            return SEIDWorkingMode.NameWorkingMode;

         if (workingMode == SEIDWorkingMode.NameIDWorkingMode.ToString())
            return SEIDWorkingMode.NameIDWorkingMode;

         if (workingMode == SEIDWorkingMode.ManualWorkingMode.ToString())
            return SEIDWorkingMode.ManualWorkingMode;

         if (workingMode == SEIDWorkingMode.UPWorkingMode.ToString())
            return SEIDWorkingMode.UPWorkingMode;

         return SEIDWorkingMode.NameWorkingMode;
      }

      public bool IsUsingMixedUPGroupsAuthentication()
      {
         return WorkingModeSettings.IsUsingMixedUPGroupsAuthentication(mData);
      }

      public bool HasToExcludeGroupsFromMainWorkingMode()
      {
         return WorkingModeSettings.HasToExcludeGroupsFromMainWorkingMode(mData);
      }

      public string GetSecurityConfig()
      {
         return mData.SecurityConfig;
      }

      /// <summary>
      /// Only "yes" or "true", in any letter case, disable reloading. Null and any other text, such
      /// as "1", leave it enabled.
      /// </summary>
      public bool IsUserReloadDisabled()
      {
         if (mData.DisableReloadUsers == null)
            return false;

         string disable = mData.DisableReloadUsers.ToLower();
         if ((disable == "yes") || (disable == "true"))
            return true;

         return false;
      }

      public bool AreCachesDisabled()
      {
         if (mData.DisableCaches == null)
            return false;

         string disable = mData.DisableCaches.ToLower();
         if ((disable == "yes") || (disable == "true"))
            return true;

         return false;
      }

      /// <summary>
      /// Unlike the disable flags, this one defaults to on: only "no" or "false" turn discovery
      /// off. For example, "0" still enables it.
      /// </summary>
      public bool EnableDiscoveryService()
      {
         if (mData.EnableDiscoveryService == null)
             return true;

         string enable = mData.EnableDiscoveryService.ToLower();
         if ((enable == "no") || (enable == "false"))
            return false;

         return true;
      }

      /// <summary>
      /// The frontend values arrive as the configured number times 1000 and are cast to int.
      /// InitializeForDatalayerTesting builds no FrontendConfig, so these getters throw on such an
      /// instance.
      /// </summary>
      public int GetFrontendCheckInterval()
      {
         return (int)mFrontendConfig.GetFrontendCheckInterval();
      }

      public int GetFrontendMaxBackends()
      {
         return (int)mFrontendConfig.GetFrontendMaxBackends();
      }

      public int GetFrontendSpawnAttempts()
      {
         return (int)mFrontendConfig.GetFrontendSpawnAttempts();
      }

      public int GetFrontendSpawnTimeout()
      {
         return (int)mFrontendConfig.GetFrontendSpawnTimeout();
      }

      public long GetBackendMaxMemory()
      {
         return mFrontendConfig.GetBackendMaxMemory();
      }

      /// <summary>
      /// The timeout is cached inside TransactionTimeoutConfig. Reload builds a new one, so a
      /// reloaded setting takes effect.
      /// </summary>
      public int GetTransactionTimeout()
      {
         return mTransactionTimeoutConfig.GetTransactionTimeout();
      }

      public ServerConfigData GetServerConfigData() { return mData; }

      public bool AreLanguageAndUsersConfigured()
      {
         return CheckLanguageConfiguration() && CheckUsersConfiguration();
      }

      public TriggerVariable[] GetTriggerVariables()
      {
         return mData.TriggerVariables;
      }

      /// <summary>
      /// After Release, the next Get builds a default instance through the parameterless Initialize
      /// rather than reading the config files.
      /// </summary>
      public static void Release()
      {
         mInstance = null;
      }

      public bool IsDatabaseUpgradeDisabled()
      {
         return mData.DatabaseUpgradeDisabled;
      }

      /// <summary>
      /// Parses the setting once under a lock and reuses the result until Reload resets it. "yes"
      /// or "true" means Yes, a number that fits in an Int16 means MinimumBuildNumber, and anything
      /// else means No. Yes and MinimumBuildNumber both return true. For example, "1500" stores
      /// 1500 as the minimum and returns true, while "no" returns false.
      /// </summary>
      public bool ForceBuildNumberMatch()
      {
         lock (this)
         {
            if (mForceClientBuildNumber == ForceClientBuildNumber.NotInitialized)
            {
               string forceBuildNumberMatch = mData.ForceBuildNumberMatch != null ?
                   mData.ForceBuildNumberMatch.ToLower() : string.Empty;

               if (forceBuildNumberMatch == string.Empty)
               {
                  mForceClientBuildNumber = ForceClientBuildNumber.No;
               }

               if (forceBuildNumberMatch == "yes" || forceBuildNumberMatch == "true")
               {
                  mForceClientBuildNumber = ForceClientBuildNumber.Yes;
               }
               else if (Int16.TryParse(forceBuildNumberMatch, out mMinimumAllowedClientBuildNumber))
               {
                  mForceClientBuildNumber = ForceClientBuildNumber.MinimumBuildNumber;
               }
               else
               {
                  mForceClientBuildNumber = ForceClientBuildNumber.No;
               }
            }

            if (mForceClientBuildNumber == ForceClientBuildNumber.No)
               return false;

         }

         return true;
      }

      /// <summary>
      /// The value is -1 before ForceBuildNumberMatch has parsed the setting. It is meaningful only
      /// when that parse found a number.
      /// </summary>
      public short GetMinimumAllowedClientBuildNumber()
      {
         return mMinimumAllowedClientBuildNumber;
      }

      /// <summary>
      /// The configured value is used only when it exceeds 20000. For example, 50000 stays 50000,
      /// while 5000 or an unset 0 become 20000. Reload does not reset the cached value.
      /// </summary>
      public int GetLimitToLoadPusherGuidTableInFull()
      {
         // This is initialized in the first call to this method, so the check is not redundant.
         if (mLimitToLoadPusherGuidTableInFull == -1)
         {
             mLimitToLoadPusherGuidTableInFull = LIMIT_TO_RETRIEVE_FULL_GUID_TABLE;

             int limitValueFromSettings = mData.LimitToLoadPusherGuidTableInFull;
             if (limitValueFromSettings > LIMIT_TO_RETRIEVE_FULL_GUID_TABLE)
             {
                 mLimitToLoadPusherGuidTableInFull = limitValueFromSettings;
             }
         }

         return mLimitToLoadPusherGuidTableInFull;
      }

      public int GetLimitToLoadPusherGuidTableInFullForTesting()
      {
          return mLimitToLoadPusherGuidTableInFull;
      }

      /// <summary>
      /// Setting -1 makes the next GetLimitToLoadPusherGuidTableInFull call recompute the value
      /// from the settings.
      /// </summary>
      public void SetLimitToLoadPusherGuidTableInFullForTesting(int limit)
      {
          mLimitToLoadPusherGuidTableInFull = limit;
      }

      public int GetMaxBlobReaders()
      {
          return mData.MaxBlobReaders;
      }

      public int GetMaxBlobWriters()
      {
          return mData.MaxBlobWriters;
      }

      public int GetReplicaDataTransferThreads()
      {
          return mData.ReplicaDataTransferThreads;
      }

      public string GetAlternativeCloudServer()
      {
         return mData.AlternativeCloudServer;
      }

      public bool IsCloud1()
      {
         return mData.ServerType == ServerType.Azure;
      }

      public bool IsCloud2()
      {
         return mData.ServerType == ServerType.Cloud2;
      }

      internal bool IsDailyBackupEnabled()
      {
         return mData.EnableDailyBackups;
      }

      public bool UseNewDatalayerPerCall()
      {
          if (mData.UseNewDatalayerPerCall == null)
              return false;

          string use = mData.UseNewDatalayerPerCall.ToLower();
          if ((use == "yes") || (use == "true"))
              return true;

          return false;
      }

      public bool IsFIPSCompliant()
      {
         return mData.FIPSCompliant;
      }

      public bool AreSecuredPathsEnabled()
      {
         return mData.SecuredPaths;
      }

      /// <summary>
      /// When the data has no LdapSettings section, this builds one from LdapTimeoutSeconds and
      /// stores it in mData. Later calls and CloneServerConfig then see that object.
      /// </summary>
      public LdapSettings GetLdapSettings()
      {
         if (mData.LdapSettings == null)
            mData.LdapSettings = BuildLdapSettingFromOldSettings();

         return mData.LdapSettings;
      }

      public string GetLdapTokenPrivateKey()
      {
         return mData.LdapTokenPrivateKey;
      }

      /// <summary>
      /// The text uses TimeSpan syntax: "00:30:00" is 30 minutes, and a bare "2" is 2 days. Unset
      /// or unparseable text gives one hour.
      /// </summary>
      public TimeSpan GetLdapTokenExpiration()
      {
         if (string.IsNullOrEmpty(mData.LdapTokenExpirationTimeSpan))
            return TimeSpan.FromHours(1);

         TimeSpan expiration;
         if (TimeSpan.TryParse(mData.LdapTokenExpirationTimeSpan, out expiration))
            return expiration;

         return TimeSpan.FromHours(1);
      }

      public bool GetPlasticProtoEnableLz4()
      {
         return mData.PlasticProtoEnableLz4;
      }

      public bool GetEnableDatadogApm()
      {
         return mData.EnableDatadogApm;
      }

      public int GetSocketConnectTimeoutMillisec()
      {
         return mData.SocketConnectTimeoutMillisec;
      }

      /// <summary>
      /// Updates both the string in mData and the cached enum, which GetSEIDWorkingMode reads.
      /// </summary>
      public void SetWorkingModeForTesting(SEIDWorkingMode mode)
      {
         mData.WorkingMode = mode.ToString();
         mSEIDWorkingMode = GetSEIDWorkingMode(mData.WorkingMode);
      }

      public void SetSecurityConfigForTesting(string settings)
      {
         mData.SecurityConfig = settings;
      }

      public void SetMultiInstanceModeForTesting()
      {
         mData.IsMultiInstanceServer = true;
      }

      public string GetAbortRequestIfSocketCloses()
      {
         return mData.AbortRequestIfSocketCloses;
      }

      /// <summary>
      /// The setting is in KB, so 64 gives 65536 bytes. A value of 0 means unset and gives 32 KB.
      /// </summary>
      public int GetBufferPoolMinBufferSize()
      {
         if (mData.BufferPool_MinBufferSizeInKB != 0)
            return mData.BufferPool_MinBufferSizeInKB * 1024;

         return 32 * 1024;
      }

      /// <summary>
      /// An explicit MB setting wins. Otherwise the tree buffer size is used, but never less than
      /// 16 MB. For example, TreeBufferSizeInMB 8 gives 16777216 and 32 gives 33554432.
      /// </summary>
      public int GetBufferPoolMaxBufferSize()
      {
         if (mData.BufferPool_MaxBufferSizeInMB != 0)
            return mData.BufferPool_MaxBufferSizeInMB * 1024 * 1024;

         if (mData.TreeBufferSizeInMB == 0)
            return MIN_TARGET_BUFF_SIZE;

         return Math.Max(MIN_TARGET_BUFF_SIZE, mData.TreeBufferSizeInMB * 1024 * 1024);
      }

      public string GetBufferPoolNumBuffersBeforeWait()
      {
         // We should have enough 8MB buffers to serve two blob requests at a time per thread.
         // This matters because blobs are handled in streaming buffers of 8MB and a write op locks a buffer.
         int maxWorkerThreads = mData.MaxWorkerThreads == 0 ?
             System.Environment.ProcessorCount * 4 : mData.MaxWorkerThreads;

         // With MaxWorkerThreads 0 on 8 cores there are 32 threads, so the minimum is 64 buffers.
         // Larger BlobBufferPoolCount or BufferPoolSize settings raise it.
         const int ACTIVE_BLOB_OPS_PER_THREAD = 2;
         int minBlobBufferPoolCount =
             ACTIVE_BLOB_OPS_PER_THREAD * maxWorkerThreads;

         int blobBufferCount = Math.Max(
             Math.Max(minBlobBufferPoolCount, mData.BlobBufferPoolCount),
             mData.BufferPoolSize);

         // Counts of 20 or fewer add no 8MB entry, so the spec string starts with the tree entry
         // or the raw setting.
         string buffer8MB = "";
         if (blobBufferCount > 20)
             buffer8MB = "8MB=" + blobBufferCount + ";";

         // The two cases are exclusive. A tree size above 16 MB gets at least 10 buffers, so size
         // 32 with count 4 gives "32MB=10;". Size 16 is listed only when its count exceeds 10, as
         // in "16MB=12;".
         string bigTreeBuffer = "";
         if (mData.TreeBufferSizeInMB > DEFAULT_TREE_BUFFER_SIZE)
            bigTreeBuffer = mData.TreeBufferSizeInMB.ToString() + MEGA_BYTES + "=" +
                Math.Max(MIN_TREE_BUFFERS, mData.TreeBufferPoolCount).ToString() + ";";
         if (mData.TreeBufferSizeInMB == DEFAULT_TREE_BUFFER_SIZE &&
             mData.TreeBufferPoolCount > MIN_TREE_BUFFERS)
            bigTreeBuffer = DEFAULT_TREE_BUFFER_SIZE.ToString() + MEGA_BYTES + "=" +
                mData.TreeBufferPoolCount.ToString() + ";";

         // The configured text is appended last. For example, "8MB=64;32MB=10;" is followed by
         // BufferPool_NumBuffersBeforeWait, and a null setting adds nothing.
         string bufferPoolNumBuffersBeforeWait = buffer8MB + bigTreeBuffer + mData.BufferPool_NumBuffersBeforeWait;
         return bufferPoolNumBuffersBeforeWait;
      }

      public string GetBufferPoolWaitTime()
      {
         return mData.BufferPool_WaitTime;
      }

      /// <summary>
      /// Copies only the timeout from the flat setting into the new settings object.
      /// </summary>
      LdapSettings BuildLdapSettingFromOldSettings()
      {
         LdapSettings ldapSettings = new LdapSettings();
         ldapSettings.TimeoutSeconds = mData.LdapTimeoutSeconds;
         return ldapSettings;
      }

      internal int GetMinWorkerThreads()
      {
         return mData.MinWorkerThreads;
      }

      /// <summary>
      /// Double-checked locking builds the list once per instance. Reload does not rebuild it.
      /// </summary>
      internal List<TestOrganizationUsers> GetTestOrganizationUsers()
      {
         if (mTestOrganizationUsers != null)
            return mTestOrganizationUsers;

         lock (this)
         {
            if (mTestOrganizationUsers != null)
               return mTestOrganizationUsers;

            mTestOrganizationUsers = BuildTestOrganizationUsers(
                mData.TestOrganizationUsers);

            return mTestOrganizationUsers;
         }
      }

      /// <summary>
      /// Entries are separated by ";" and each entry is name:count. "orgA:5;orgB:10" gives two
      /// entries, while empty segments, entries without exactly one ":" and non-integer counts are
      /// skipped. Null or empty input gives an empty list.
      /// </summary>
      static List<TestOrganizationUsers> BuildTestOrganizationUsers(
          string testOrganizationUsersSetting)
      {
         if (string.IsNullOrEmpty(testOrganizationUsersSetting))
            return new List<TestOrganizationUsers>(0);

         string[] configsPerOrg = testOrganizationUsersSetting.Split(
             CONFIG_SEPARATOR, StringSplitOptions.None);

         List<TestOrganizationUsers> result =
             new List<TestOrganizationUsers>();

         foreach (string orgConfig in configsPerOrg)
         {
            if (string.IsNullOrEmpty(orgConfig))
               continue;
            string[] nameAndUser = orgConfig.Split(
                CONFIG_USER_SEPARATOR, StringSplitOptions.None);
            int users;
            if (nameAndUser.Length != 2 ||
                !int.TryParse(nameAndUser[1], out users))
               continue;
            result.Add(new TestOrganizationUsers(nameAndUser[0], users));
         }

         return result;
      }

      /// <summary>
      /// The order matters. A missing server config file throws ServerConfCmException before
      /// anything is loaded, the working mode is parsed from the new data, and ports are read only
      /// if the remoting file exists. Callers must build FrontendConfig and
      /// TransactionTimeoutConfig afterwards so that they wrap this data object.
      /// </summary>
      void InitConfigurationFromConfigFiles()
      {
         if (mConfigFiles == null)
         {
            mConfigFiles = new ConfigFiles();
         }

         CheckConfigFile(mConfigFiles.ServerConfigFile);

         mData = ServerConfigDataFile.Load(mConfigFiles.ServerConfigFile);
         mSEIDWorkingMode = GetSEIDWorkingMode(mData.WorkingMode);

         InitPortsFromRemotingConf(mConfigFiles.RemotingConfigFile);
      }

      internal int GetMaxWorkerThreads()
      {
         return mData.MaxWorkerThreads;
      }

      void CheckConfigFile(string fileName)
      {
         // InitializeConfiguration catches this exception type to fall back to defaults.
         if (!File.Exists(fileName))
         {
            throw new ServerConfCmException("ERROR_SERVERCONFIGNOTFOUND", fileName);
         }
      }

      public string GetTmpPath()
      {
         return mData.TmpPath;
      }

      /// <summary>
      /// Makes a deep copy by serializing to XML in memory and reading it back. Only members that
      /// XmlSerializer writes, meaning public read/write fields and properties, are carried over.
      /// </summary>
      internal ServerConfigData CloneServerConfig()
      {
         System.Xml.Serialization.XmlSerializer serializer =
             new System.Xml.Serialization.XmlSerializer(typeof(ServerConfigData));

         using (System.IO.Stream s = new System.IO.MemoryStream())
         {
            serializer.Serialize(s, mData);
            s.Seek(0, System.IO.SeekOrigin.Begin);
            return (ServerConfigData)serializer.Deserialize(s);
         }
      }

      internal void InitPorts(RemotingConfigParser parser)
      {
         // Throws only when both the TCP and SSL port strings are empty. Otherwise each port is
         // wrapped as given, and an empty one reads as -1 through PortConf.Number.
         if ((parser.TcpPort == string.Empty) && (parser.SslPort == string.Empty))
         {
            throw new CmException("NO_PORT_IN_REMOTING_FILE");
         }

         mPort = new PortConf(parser.TcpPort);
         mFrontendPort = new PortConf(parser.FrontendPort);
         mSslPort = new PortConf(parser.SslPort);
      }

      bool CheckLanguageConfiguration()
      {
         if ((mData.Language != null) && (mData.Language != string.Empty))
            return true;

         return false;
      }

      /// <summary>
      /// A working mode must be set. LDAP mode also needs a security config, while any other name,
      /// even one GetSEIDWorkingMode does not recognise, counts as configured.
      /// </summary>
      bool CheckUsersConfiguration()
      {
         if ((mData.WorkingMode == null) || (mData.WorkingMode == string.Empty))
            return false;

         if (mData.WorkingMode != SEIDWorkingMode.LDAPWorkingMode.ToString())
            return true;

         if ((mData.SecurityConfig != null) && (mData.SecurityConfig != string.Empty))
            return true;

         return false;
      }

      void InitPortsFromRemotingConf(string remotingConfigFile)
      {
         // A missing remoting file leaves the ports as they were, which is null on a fresh
         // instance.
         if (!File.Exists(remotingConfigFile))
         {
            return;
         }

         RemotingConfigParser parser = RemotingConfigParser.FromFile(mConfigFiles.RemotingConfigFile);
         InitPorts(parser);
      }

      static PlasticPipe.BuildPlasticServer GetBuildPlasticServer()
      {
         return ServiceLocator.GetBuildPlasticServer();
      }

      /// <summary>
      /// The null check and creation run without a lock. When no initializer has run, the instance
      /// gets defaults, not the config files.
      /// </summary>
      public static ServerConf Get()
      {
         if (mInstance == null)
         {
            Initialize();
         }

         return mInstance;
      }

      public static void InitializeConfiguration()
      {
         try
         {
            InitializeFromDefaultFiles();
         }
         catch (ServerConfCmException)
         {
            Initialize();
         }
      }

      public static void InitializeFromDefaultFiles()
      {
         int begin = System.Environment.TickCount;

         // Returns early when any initializer has already created an instance, even a default or
         // test one.
         if (mInstance != null)
         {
            return;
         }

         mInstance = new ServerConf();

         mInstance.InitConfigurationFromConfigFiles();

         mInstance.mSEIDWorkingMode = GetSEIDWorkingMode(mInstance.mData.WorkingMode);

         // Configure frontends service
         mInstance.mFrontendConfig = new FrontendConfig(mInstance.mData);
         mInstance.mTransactionTimeoutConfig = new TransactionTimeoutConfig(mInstance.mData);

         GetBuildPlasticServer().SetAlternativeCloudServer(mInstance.mData.AlternativeCloudServer);

         // Logs how long loading took, in milliseconds from Environment.TickCount.
         ILog log = LogManager.GetLogger("ServerConf");
         log.InfoFormat("InitializeFromDefaultFiles {0} ms",
             System.Environment.TickCount - begin);
      }

      /// <summary>
      /// Needs an existing instance with mConfigFiles set. The parameterless Initialize does not
      /// set it. The working mode, build number check, transaction timeout and ports are refreshed.
      /// mFrontendConfig, the pusher GUID limit and the test organization users keep what they had
      /// before.
      /// </summary>
      internal static void Reload(ServerConfigData data)
      {
         mInstance.mData = data;
         mInstance.mSEIDWorkingMode = GetSEIDWorkingMode(mInstance.mData.WorkingMode);
         mInstance.mForceClientBuildNumber = ForceClientBuildNumber.NotInitialized;
         mInstance.mTransactionTimeoutConfig = new TransactionTimeoutConfig(mInstance.mData);

         GetBuildPlasticServer().SetAlternativeCloudServer(mInstance.mData.AlternativeCloudServer);

         mInstance.InitPortsFromRemotingConf(mInstance.mConfigFiles.RemotingConfigFile);
      }

      /// <summary>
      /// Uses all-default data, with no config files and null ports. Unlike the other full
      /// initializers, it does not pass the alternative cloud server on.
      /// </summary>
      public static void Initialize()
      {
         mInstance = new ServerConf();

         mInstance.mData = new ServerConfigData();
         mInstance.mFrontendConfig = new FrontendConfig(mInstance.mData);
         mInstance.mTransactionTimeoutConfig = new TransactionTimeoutConfig(mInstance.mData);
      }

      /// <summary>
      /// Uses the caller's data object as is and writes ServerType into it. The remoting file path
      /// is stored but not read here, so ports other than SSL stay null until Reload.
      /// </summary>
      public static void Initialize(PortConf sslPortConf, string cloudRoleUrl,
          ServerConfigData serverConf, ServerType type, string remotingConfigFile,
          ICloudStorageConfigurationProvider storageConfigurationProvider)
      {
         mInstance = new ServerConf();

         mInstance.mData = serverConf;
         mInstance.mPort = null;
         mInstance.mSslPort = sslPortConf;
         mInstance.mCloudRoleUrl = cloudRoleUrl;
         mInstance.mConfigFiles = new ConfigFiles();
         mInstance.mConfigFiles.RemotingConfigFile = remotingConfigFile;
         mInstance.mFrontendConfig = new FrontendConfig(mInstance.mData);
         mInstance.mTransactionTimeoutConfig = new TransactionTimeoutConfig(mInstance.mData);
         mInstance.mData.ServerType = type;

         mInstance.mStorageConfigurationProvider = storageConfigurationProvider;

         mInstance.mSEIDWorkingMode = GetSEIDWorkingMode(mInstance.mData.WorkingMode);

         GetBuildPlasticServer().SetAlternativeCloudServer(mInstance.mData.AlternativeCloudServer);
      }

      /// <summary>
      /// Caches start disabled and no FrontendConfig is built. Only the config file paths and the
      /// transaction timeout are set up.
      /// </summary>
      public static void InitializeForDatalayerTesting(string dbconf, string fsconf)
      {
          mInstance = new ServerConf();

          mInstance.mConfigFiles = new ConfigFiles();
          mInstance.mConfigFiles.DbConfFile = dbconf;
          mInstance.mConfigFiles.FsConfFile = fsconf;

          mInstance.mData = new ServerConfigData();
          mInstance.mData.DisableCaches = "true";
          mInstance.mTransactionTimeoutConfig = new TransactionTimeoutConfig(mInstance.mData);
      }

      public static void EnableCachesForDatalayerTesting()
      {
          mInstance.mData.DisableCaches = null;
      }

      public static void DisableCachesForDatalayerTesting()
      {
          mInstance.mData.DisableCaches = "true";
      }

      /// <summary>
      /// Works like InitializeFromDefaultFiles with caller-chosen paths, but always replaces the
      /// existing instance and logs no timing.
      /// </summary>
      public static void Initialize(ConfigFiles configFiles)
      {
         mInstance = new ServerConf();
         mInstance.mConfigFiles = configFiles;
         mInstance.InitConfigurationFromConfigFiles();
         mInstance.mFrontendConfig = new FrontendConfig(mInstance.mData);
         mInstance.mTransactionTimeoutConfig = new TransactionTimeoutConfig(mInstance.mData);

         GetBuildPlasticServer().SetAlternativeCloudServer(mInstance.mData.AlternativeCloudServer);
      }

      public static PlasticTubeConfiguration GetTubeConfiguration()
      {
          return PlasticTubeConfigurationReader.ReadConfiguration();
      }

      public static void SetTubeConfiguration(PlasticTubeConfiguration conf)
      {
         PlasticTubeConfigurationWriter.WriteConfiguration(conf);
      }

      /// <summary>
      /// This constant is in MB, while MIN_TARGET_BUFF_SIZE is in bytes: 16 MiB, or 16777216.
      /// </summary>
      const int DEFAULT_TREE_BUFFER_SIZE = 16; // MB
      const int MIN_TARGET_BUFF_SIZE = 16 * 1048576;
      const int MIN_TREE_BUFFERS = 10;
      const string MEGA_BYTES = "MB";

      const int LIMIT_TO_RETRIEVE_FULL_GUID_TABLE = 20000;

      /// <summary>
      /// NotInitialized makes ForceBuildNumberMatch parse the setting on its next call.
      /// </summary>
      enum ForceClientBuildNumber
      {
         NotInitialized = 0,
         Yes = 1,
         No = 2,
         MinimumBuildNumber = 3
      }

      short mMinimumAllowedClientBuildNumber = -1;

      ServerConfigData mData;

      ConfigFiles mConfigFiles;

      static ServerConf mInstance = null;

      PortConf mPort = null;

      PortConf mSslPort = null;

      PortConf mFrontendPort = null;

      string mCloudRoleUrl = null;

      ServerConf.ForceClientBuildNumber mForceClientBuildNumber =
          ServerConf.ForceClientBuildNumber.NotInitialized;

      /// <summary>
      /// -1 means not yet computed. The computed value is always at least 20000.
      /// </summary>
      int mLimitToLoadPusherGuidTableInFull = -1;

      /// <summary>
      /// This must be re-parsed whenever mData or its WorkingMode changes.
      /// </summary>
      SEIDWorkingMode mSEIDWorkingMode;
      FrontendConfig mFrontendConfig;
      TransactionTimeoutConfig mTransactionTimeoutConfig;
      ServerType mServerType;

      ICloudStorageConfigurationProvider mStorageConfigurationProvider;

      List<TestOrganizationUsers> mTestOrganizationUsers;

      const string CONFIG_SEPARATOR = ";";

      const string CONFIG_USER_SEPARATOR = ":";
   }

   public class ServerPath
   {
      const string BASE_UNIX_DATA_PATH = "/var/lib/plasticscm";

      public static string Get()
      {
         return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      }

      /// <summary>
      /// Windows uses the executable's folder; other platforms use the fixed data path.
      /// </summary>
      public static string GetStorageFolder()
      {
         if (Codice.Utils.PlatformIdentifier.IsWindows())
            return ServerPath.Get();

         return BASE_UNIX_DATA_PATH;
      }

      /// <summary>
      /// Calls ServerConf.Get, which creates a default instance if none exists, and a default
      /// instance reports single-instance mode.
      /// </summary>
      public static string GetConfigFolder()
      {
         if (!ServerConf.Get().IsMultiInstanceServer())
            return ServerPath.Get();

         // In multi-instance mode the config folder is retrieved from the share folder
         return ShareFolder.Get().GetConfigFolder();
      }
   }

   public class PastMode
   {
      public static void Activate()
      {
         mbPastMode = true;
      }

      public static bool Activated()
      {
         return mbPastMode;
      }

      static bool mbPastMode = false;
   }

   public class ServerConfWriter
   {
      /// <summary>
      /// CreateServerConfig makes sure a file exists at the default path before the data is written
      /// to it.
      /// </summary>
      public static void SaveServerConfig(ServerConfigData config)
      {
         ServerConfigDataFile.Save(CreateServerConfig(), config);
      }

      /// <summary>
      /// Ports go to the network configuration file, not the remoting file.
      /// </summary>
      public static void SaveConfig(ServerConfigData config, string port, string sslPort)
      {
         ServerConfWriter.SaveServerConfig(config);
         ServerConfWriter.SavePortConfig.ToNetworkConf(port, sslPort);
      }

      class SavePortConfig
      {
         internal static void ToRemotingConf(string port, string sslPort)
         {
            string remotingConfigFile = new ConfigFiles().RemotingConfigFile;

            RemotingConfigParser parser = RemotingConfigParser.FromFile(remotingConfigFile);
            parser.TcpPort = port;

            // An empty SSL port leaves the SSL port already in the remoting file unchanged.
            if (!string.IsNullOrEmpty(sslPort))
               parser.SslPort = sslPort;

            parser.Save(remotingConfigFile);
         }

         internal static void ToNetworkConf(string port, string sslPort)
         {
            string networkConfigFile = new ConfigFiles().NetworkConfigFile;

            List<NetworkConfiguration.EndPoint> elements =
                new List<NetworkConfiguration.EndPoint>();

            // The plain TCP endpoint is always written, so port must be numeric; int.Parse throws
            // otherwise. An SSL endpoint is added only when an SSL port is given.
            elements.Add(new NetworkConfiguration.EndPoint()
            {
               Port = int.Parse(port),
               Type = NetworkConfiguration.EndPoint.TransportType.Tcp,
               Security = NetworkConfiguration.EndPoint.SecurityType.None
            });

            if (!string.IsNullOrEmpty(sslPort))
            {
               elements.Add(new NetworkConfiguration.EndPoint()
               {
                  Port = int.Parse(sslPort),
                  Type = NetworkConfiguration.EndPoint.TransportType.Tcp,
                  Security = NetworkConfiguration.EndPoint.SecurityType.Ssl
               });

            }

            NetworkConfiguration.Save(elements, networkConfigFile);
         }
      }

      static string CreateServerConfig()
      {
         // Always uses the default config path, even if the running instance was initialized with
         // other ConfigFiles. A missing file is created empty and closed.
         string serverConfigFile = ConfigFiles.DefaultServerConfigFile;
         if (!System.IO.File.Exists(serverConfigFile))
         {
            System.IO.FileStream fs = System.IO.File.Create(serverConfigFile);
            fs.Close();
         }
         return serverConfigFile;
      }
   }
}
