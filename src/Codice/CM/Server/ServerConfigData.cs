/*
 * Holds the server settings as public fields that XmlSerializer reads and writes. Each field
 * starts at the value used when the file leaves it out. DefaultValue attributes tell the
 * serializer to omit a field from saved XML while it equals that value. Nested TriggerVariable and
 * LdapSettings objects carry trigger name/value pairs and LDAP options.
 */
using System;
using System.ComponentModel;

namespace Codice.CM.Server
{
    [System.Serializable]
    public class ServerConfigData
    {
        public string AuditLogFile = "audit.log";
        public int AuditLogLevel = 1;

        /// <summary>
        /// Semicolon-separated size=value pairs, one per buffer size label from 32KB to 16MB. The
        /// wait-time string uses the same labels.
        /// </summary>
        public const string DEFAULT_BUFFERPOOL_NUM_BUFFERS_BEFORE_WAIT =
            "32KB=40;64KB=40;128KB=20;256KB=20;512KB=10;1MB=10;2MB=10;4MB=20;8MB=20;16MB=10";
        public const string DEFAULT_BUFFERPOOL_WAIT_TIME =
            "32KB=10;64KB=10;128KB=25;256KB=25;512KB=25;1MB=50;2MB=50;4MB=100;8MB=150;16MB=200";

        /// <summary>
        /// 32 * 1024 gives 32768 bytes and 16 * 1048576 gives 16777216 bytes, using the KB and MB
        /// constants at the bottom of the class.
        /// </summary>
        public const int DEFAULT_BUFFERPOOL_MIN_BUFFER_SIZE = 32 * KB;
        public const int DEFAULT_BUFFERPOOL_MAX_BUFFER_SIZE = 16 * MB;

        /// <summary>
        /// Zero and null are also the DefaultValue values, so these four buffer pool fields are
        /// written to the file only when set to something else.
        /// </summary>
        [DefaultValue(0)]
        public int BufferPool_MinBufferSizeInKB = 0;

        [DefaultValue(0)]
        public int BufferPool_MaxBufferSizeInMB = 0;

        [DefaultValue(null)]
        public string BufferPool_NumBuffersBeforeWait = null;

        [DefaultValue(null)]
        public string BufferPool_WaitTime = null;

        public bool CreateDefaultRep = true;
        public string Language;
        public string WorkingMode;
        public string WorkingModeSettings;
        public string SecurityConfig;
        public string ServerName;
        public string TransactionTimeout;
        /// <summary>
        /// Serialized as a list of TriggerVariable elements. A null array leaves that list out of
        /// the saved file.
        /// </summary>
        public TriggerVariable[] TriggerVariables = null;

        /// <summary>
        /// Obsolete fields are still read and written by XmlSerializer. The attribute only raises
        /// compiler warnings in code that uses them.
        /// </summary>
        [DefaultValue(0)]
        [Obsolete("Deprecated. Configure the buffers using the BufferPool settings")]
        public int BufferPoolSize = 0;

        [DefaultValue(null)]
        [Obsolete("Deprecated. Configure the buffers using the BufferPool settings")]
        public string BufferPoolSizes = null;

        public string DisableReloadUsers;
        public string EnableDiscoveryService;
        public string BackendMaxMemory;
        public string FrontendSpawnTimeout;
        public string FrontendSpawnAttempts;
        public string FrontendCheckInterval;
        public string FrontendMaxBackends;

        public string WebSocketServerCertificatePath;
        public string WebSocketServerCertificatePassword;

        public int LimitToLoadPusherGuidTableInFull = 0;
        public bool StartWebAdminTool = true;
        public int WebAdminToolPort = 7178;
        public bool DatabaseUpgradeDisabled = false;
        public bool IsEnterpriseSetup = false;
        public string DisableCaches;
        public string ForceBuildNumberMatch;
        public int WebSocketServerPort = 7111;

        [DefaultValue(0)]
        public int MaxBlobReaders = 0;

        [DefaultValue(0)]
        public int MaxBlobWriters = 0;

        [DefaultValue(true)]
        public bool EnableDevOps = true;

        [DefaultValue(true)]
        public bool EnableMultiFileMerge = true;

        [DefaultValue(null)]
        public string AlternativeCloudServer = null;

        [DefaultValue(null)]
        public string UseNewDatalayerPerCall = null;

        public bool FIPSCompliant = false;
        public bool SecuredPaths = false;

        public int LdapTimeoutSeconds = 0;

        public string LdapTokenPrivateKey = null;

        [DefaultValue(null)]
        public string LdapTokenExpirationTimeSpan = null;
        public LdapSettings LdapSettings = null;

        [DefaultValue(null)]
        public string TmpPath = null;

        [DefaultValue(false)]
        public bool IsMultiInstanceServer = false;

        [DefaultValue(null)]
        public string NodeName = null;

        [DefaultValue(null)]
        public string ApmApiKey = null;

        [DefaultValue(null)]
        public string ApmServerName = null;

        public int MinWorkerThreads = 0;
        public int MaxWorkerThreads = 0;
        public string AbortRequestIfSocketCloses = string.Empty;

        [Obsolete("Deprecated. Configure the buffers using the BufferPool settings")]
        [DefaultValue(0)]
        public int TreeBufferPoolCount = 0;

        [DefaultValue(0)]
        public int TreeBufferSizeInMB = 0;

        [DefaultValue(0)]
        public int BlobBufferPoolCount = 0;

        public int ReplicaDataTransferThreads = 1;

        [DefaultValue(false)]
        public bool PlasticProtoEnableLz4 = false;

        /// <summary>
        /// ServerType.Local is both the initial value and the DefaultValue, so a local server's
        /// file omits this element.
        /// </summary>
        [DefaultValue(ServerType.Local)]
        public ServerType ServerType = ServerType.Local;

        /// <summary>
        /// The same constant feeds both the attribute and the initializer, which keeps the
        /// omitted-when-default value equal to the real default.
        /// </summary>
        [DefaultValue(CLOUD_CONFIG_DEFAULT_DIR)]
        public string CloudConfigPath = CLOUD_CONFIG_DEFAULT_DIR;

        [DefaultValue(false)]
        public bool EnableDatadogApm = false;

        [DefaultValue(null)]
        public string TestOrganizationUsers = null;

        [DefaultValue(false)]
        public bool EnableDailyBackups = false;

        [DefaultValue(false)]
        public bool DeleteOrganizationData = false;

        [DefaultValue(null)]
        public string LocalUserForImports = null;

        [DefaultValue(3000)]
        public int SocketConnectTimeoutMillisec = 3000;
        [DefaultValue(false)]
        public bool LeaveConnectionsOpen = false;

        const string CLOUD_CONFIG_DEFAULT_DIR = "cloudconfig";

        const int KB = 1024;
        const int MB = 1024 * KB;
    }

    [System.Serializable]
    public class TriggerVariable
    {
        /// <summary>
        /// Stored as name and value attributes on each TriggerVariable element rather than as child
        /// elements.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public string name;

        [System.Xml.Serialization.XmlAttribute]
        public string value;
    }

    [System.Serializable]
    public class LdapSettings
    {
        /// <summary>
        /// These defaults apply when the LdapSettings element exists but leaves a field out. When
        /// the element is absent, the field on ServerConfigData stays null.
        /// </summary>
        public int TimeoutSeconds = 0;
        public string MemberNameFilterOverride = null;
        public string UserDisplayNameAttribute = "samAccountName";
    }
}
