/*
 * Defines the database settings that XmlSerializer reads and writes: connection strings, naming
 * parts, optional file blob storage and numeric limits. Fields marked with DefaultValue are left
 * out of the saved XML while they still hold that value.
 */
using System.Xml.Serialization;
using System.ComponentModel;
using System.Reflection;
namespace Codice.CM.Data
{
    [Obfuscation(Exclude = true)]
    public class FSBlobStorage
    {
        public string BasePath;

        const int DEFAULT_MIN_SIZE = 1024 * 50;

        /// <summary>
        /// 1024 * 50 = 51200. The attribute and the initializer must agree, or a saved value of
        /// 51200 would be dropped and then reloaded as the initializer's value.
        /// </summary>
        [DefaultValue(DEFAULT_MIN_SIZE)]
        public int MinSize = 1024 * 50;
    }

    [Obfuscation(Exclude = true)]
    public class DbConfig
    {
        public string ConnectionString = "";
        public string AdminConnectionString = "";
        public string DatabaseCreationCommands = "";
        public string DatabasePath = "";
        public string DatabasePrefix = "";
        public string DatabaseSuffix = "";
        public string DatabaseCollation = "";
        public string ColumnCollation = "";

        public FSBlobStorage BlobStorage;

        [DefaultValue(-1)]
        public int CommandTimeout = -1;
        public string IsolationLevel = "";
        public int MaxCachedTrees = 50;
        public string LastUsedCsets = "";
        public int LastUsedCsetsLoad = -1;
        public long FullTreeRevisionsLoad = 20000L;
        public ProviderName ProviderName;
        [DefaultValue("")]
        public string MySqlTmpTablesOnMemory = "";

        [DefaultValue(50)]
        public int InClauseLimit = 50;

        [DefaultValue(1000)]
        public int CommentLimit = 1000;
        [DefaultValue(1000)]
        public int BulkInsertMinSize = 1000;
        [DefaultValue(50)]
        public int MultiFieldTmpTableMinSize = 50;
        [DefaultValue(10000)]
        public int BulkLockTableMinSize = 10000;
        [DefaultValue(0)]
        public int MultiRowInsertMaxSize;
    }
}
