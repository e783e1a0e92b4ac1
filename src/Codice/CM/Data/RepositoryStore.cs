/*
 * Creates and maintains the databases behind repositories: the shared repositories catalog
 * database, and one database for each repository or module. Each creation path checks whether the
 * database exists and creates it if not. It then uses a marker table to decide whether the DDL
 * script must run, and finally seeds the databaseinfo row, plus initial permission rows for the
 * catalog. Catalog inserts, renames and removals go through RepositoryWriter, while per-repository
 * object metadata goes through SqlDataStore and SqlDataQuery. New repository and module ids are
 * picked by looping until no existing database or module matches the candidate.
 */
using System;
using System.Runtime.CompilerServices;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Data.SqlServerAzure;
using Codice.CM.Data.Security;
using Type = Codice.CM.Common.ObjectType;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public class RepositoryStore: IDatabaseControl, IRepositoryStore
    {
        /// <summary>
        /// Only the collaborators assigned below are kept. Catalog inserts, renames and removals in
        /// this class all go through the RepositoryWriter passed here.
        /// </summary>
        internal RepositoryStore(
            DatabaseCreator databaseCreator,
            DataConnection dataConnection,
            RepositoryQuery repositoryQuery,
            SqlDataQuery dataQuery,
            SqlDataStore dataStore,
            ISeidActivator seidActivator,
            SeidStore seidStore,
            RepositoryWriter repositoryWriter,
            IAclQuery aclQuery)
        {
            mDatabaseCreator = databaseCreator;
            mRepositoryQuery = repositoryQuery;
            mDataQuery = dataQuery;
            mDataStore = dataStore;
            mDataConn = dataConnection;
            mSeidActivator = seidActivator;
            mRepositoryWriter = repositoryWriter;
            mAclQuery = aclQuery;
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent calls on the same store cannot
        /// interleave the check-then-create sequence. Returns false when nothing had to be done and
        /// true after setup ran; failures are logged and rethrown.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool CreateRepositoriesData()
        {
            String databaseName = mDataConn.GetRepositoriesDatabaseName();
            bool databaseExists = mDatabaseCreator.DatabaseExists(databaseName);

            // IsRepositoriesDbInitialized returns false on any error as well as on an empty
            // databaseinfo. An existing database that cannot be read therefore falls through to
            // the setup steps below instead of throwing here.
            if (databaseExists &&
                IsRepositoriesDbInitialized())
            {
                mLog.Info("Repositories database already exists and is correctly initialized");
                return false;
            }

            CmConnection conn = null;
            try
            {
                if (databaseExists)
                {
                    mLog.Info("Going to create the tables inside an existing 'repositories' database");
                }
                else
                {
                    // In Azure the database repositories already exists
                    CreateDatabase(databaseName);
                }

                // The connection is opened explicitly and closed with ForceClose in finally. If
                // CreateDatabase throws first, conn is still null and the finally block skips the
                // close.
                conn = mDataConn.GetNonTransactedRepositoriesConnection();
                mDataConn.DoOpenConn(conn);

                // The databaseinfo table marks whether the catalog DDL script has already run. If
                // the table is present, only the seeding steps below run.
                if (!mDatabaseCreator.TableExists(conn, databaseName, "databaseinfo"))
                {
                    CreateTables(conn, databaseName, "repositories.ddl.sql");
                }

                // Both seeding helpers log and swallow their own failures, so an error while
                // inserting seed rows does not abort creation or change the true result.
                // Permissions are seeded only for the catalog, not for per-repository databases.
                SetUpVersion(conn, databaseName);
                SetUpPermissions(conn, databaseName);

                // The Azure SQL connection type is told that the catalog is attached; other
                // providers skip this step.
                if (mDataConn is SqlServerAzureDataConnection)
                    ((SqlServerAzureDataConnection)mDataConn).SetRepositoriesAsAttached();

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateRepositoriesData. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    mDataConn.ForceClose(conn);
                }
            }
        }

        /// <summary>
        /// With a null module, this creates a top-level repository with a fresh id from
        /// GetNewRepId. Otherwise the new id keeps the parent's Id and takes the next free module
        /// id, and the parent link comes from parentRepId.ModuleId. For example, parent (7, 0)
        /// whose catalog rows top out at module 3 gives (7, 4), or a higher number if a module 4
        /// already exists. The database and tables are created before the internal info row is
        /// saved, so that row has tables to go into. No catalog row is written here. The returned
        /// info carries repositoryName even for modules, while the stored object comment uses the
        /// module name.
        /// </summary>
        public RepositoryInfo CreateRepository(
            string repositoryName,
            Module module,
            RepId parentRepId,
            SEID owner)
        {
            RepId newRepId = module == null ? GetNewRepId() : new RepId(parentRepId.Id, GetNextModuleId(parentRepId.Id));

            Repository newRep = new Repository();
            newRep.Owner = owner;
            newRep.GUID = Guid.NewGuid();
            newRep.ObjId = newRepId.Id;
            newRep.ModuleId = newRepId.ModuleId;
            newRep.ParentModuleId = module == null ? 0 : parentRepId.ModuleId;
            newRep.Name = module == null ? repositoryName : module.ModuleName;

            CreateRepository(newRepId);

            SaveRepositoryInternalInfo(newRepId, newRep, true);

            return new RepositoryInfo(newRepId, repositoryName, null, newRep.GUID, owner);
        }

        /// <summary>
        /// Writes the catalog row for an already created repository or module, then updates
        /// RepositoryCache unless caches are disabled. InsertRepository replaces the object's Owner
        /// with the translated reference and its Name with the escaped form, so the cached object
        /// carries those values.
        /// </summary>
        public void RegisterNewRepository(
            RepositoryInfo repInfo,
            Module module,
            RepId parentRepId)
        {
            Repository newRepository = new Repository();
            newRepository.Owner = repInfo.Owner;
            newRepository.GUID = repInfo.GUID;
            newRepository.ObjId = repInfo.Id.Id;
            newRepository.ModuleId = repInfo.Id.ModuleId;
            newRepository.ParentModuleId = module == null ? 0 : parentRepId.ModuleId;
            newRepository.Name = module == null ? repInfo.Name : module.ModuleName;

            mRepositoryWriter.InsertRepository(
                repInfo.Id,
                newRepository);

            if (ServerConf.Get().AreCachesDisabled())
                return;

            // The module branch is chosen from repInfo.Id, not from the module argument, and it
            // passes that module object to the cache.
            if (repInfo.Id.IsModule())
            {
                RepositoryCache.Get().AddModule(repInfo.Id, newRepository, module);
                return;
            }

            RepositoryCache.Get().AddRepository(repInfo.Id, newRepository);
        }

        /// <summary>
        /// The name is checked against every existing repository name before either branch runs, so
        /// a rename to a taken name fails for both repositories and modules.
        /// </summary>
        public void RenameRepository(
            RepId repId,
            string newName)
        {
            if (mRepositoryQuery.RepositoryExists(newName))
                throw new CmException("REP_ALREADY_EXISTS",
                    newName,
                    ServerSettings.Get().GetFullServer());

            // Rename Module
            if (repId.IsModule())
            {
                RenameModule(repId, newName);
                return;
            }

            // Rename Repository
            Repository target = mRepositoryQuery.GetRepository(repId);
            target.Name = newName;
            mRepositoryWriter.RenameRepository(target, newName);

            // Passing false keeps the original object timestamp and only refreshes the stored
            // comment to the new name.
            SaveRepositoryInternalInfo(repId, target, false);
        }

        /// <summary>
        /// newName must be a full module path, which Module.FromString splits into repository name,
        /// module name and parent. The owning top-level repository must exist and its name must
        /// equal the repository part of the path, so a module cannot be moved to another
        /// repository. The parent named by the path must exist, and its ModuleId becomes the new
        /// ParentModuleId, so a rename can also move a module under a different parent.
        /// </summary>
        void RenameModule(RepId repId, string newName)
        {
            if (!Module.IsModule(newName))
                throw new CmException("RENAME_MODULE_WITHOUT_MODULE_NAME");

            Module aux = Module.FromString(newName);

            if (string.IsNullOrEmpty(aux.ModuleName))
                throw new CmException("INVALID_MODULE_NAME",
                    newName);

            // A RepId built from the Id alone is the form used for top-level repositories
            // elsewhere in this class, so this looks up the repository that owns the module.
            RepId simulatedParentModuleId = new RepId(repId.Id);

            Repository ownerRepository = mRepositoryQuery.GetRepository(simulatedParentModuleId);
            if (ownerRepository == null)
                throw new CmException("PARENT_REPOSITORY_DOES_NOT_EXIST");

            if (ownerRepository.Name != aux.RepoName)
                throw new CmException("RENAME_MODULE_DIFFERENT_REP");

            Repository parentModule = mRepositoryQuery.GetRepositoryByName(aux.GetParentRepo());
            if (parentModule == null)
                throw new CmException("PARENT_REPOSITORY_DOES_NOT_EXIST");

            Repository targetModule = mRepositoryQuery.GetRepository(repId);
            targetModule.Name = aux.ModuleName;
            targetModule.ParentModuleId = parentModule.ModuleId;

            // The catalog row stores only the leaf module name, while the full path goes to the
            // writer for the cache rename.
            mRepositoryWriter.RenameRepository(targetModule, newName);

            SaveRepositoryInternalInfo(repId, targetModule, false);
        }

        /// <summary>
        /// Registers an existing database named like rep_12 under a new repository name. The checks
        /// run in this order: the name must parse, the database must exist, its id must not already
        /// be registered, and the requested name must be free. Each failure raises its own
        /// CmException.
        /// </summary>
        public void AddRepositoryFromDb(
            String repositoryDbName,
            String repositoryName)
        {
            RepId repId = GetRepIdFromDbName(repositoryDbName);

            if (!RepositoryDbExists(repositoryDbName))
                throw new CmException("REPDB_DOESNT_EXIST", repositoryDbName);

            if (mRepositoryQuery.GetRepository(repId) != null)
                throw new CmException("REP_ALREADY_EXISTS", repId, string.Empty);

            if (mRepositoryQuery.RepositoryExists(repositoryName))
                throw new CmException("REP_ALREADY_EXISTS", repositoryName, string.Empty);

            Guid repGUID = mRepositoryQuery.GetRepositoryGuid(repId);
            // A database with no stored GUID first gets a new GUID, the calling author as owner,
            // and its repository ACL written into it. This way the catalog row inserted below and
            // the database carry the same GUID.
            if (Guid.Empty == repGUID)
            {
                repGUID = Guid.NewGuid();
                RepObject repInfo = new RepObject();
                repInfo.GUID = repGUID;
                repInfo.Owner = CmCallContext.Current.GetAuthor();
                repInfo.FIdAcl = mAclQuery.GetRepositoryAcl(repId).AclId;

                mDataStore.SaveRepositoryInternalInfo(repId, repInfo, true);
            }

            Repository newRepository = new Repository();
            newRepository.ObjId = repId.Id;
            newRepository.ModuleId = repId.ModuleId;
            newRepository.Name = repositoryName;
            newRepository.Owner = CmCallContext.Current.GetAuthor();
            newRepository.GUID = repGUID;

            // Only the SQL seid activator imports users from the reconnected database, and it does
            // so before the catalog row is inserted.
            if (mSeidActivator is SqlSeidActivator)
                (mSeidActivator as ISqlSeidActivator).AddUsersFromReconnectedRepo(repId);

            mRepositoryWriter.InsertRepository(repId, newRepository);

            if (ServerConf.Get().AreCachesDisabled())
                return;

            RepositoryCache.Get().AddRepository(repId, newRepository);
        }

        public void RemoveRepository(
            RepId repId)
        {
            mRepositoryWriter.RemoveRepository(repId);
        }

        public void ResetRepositoryDate(RepId repId, DateTime timestamp)
        {
            mRepositoryWriter.ResetRepositoryDate(repId, timestamp);
        }

        /// <summary>
        /// Creates the database for one repository or module if it is missing, then runs the
        /// repository DDL script unless the object table already exists. It always writes the
        /// version row afterwards.
        /// </summary>
        public void CreateRepository(RepId repId)
        {
            CmConnection conn = null;
            try
            {
                String databaseName = mDataConn.GetRepositoryDatabaseName(repId);
                if (!mDatabaseCreator.DatabaseExists(databaseName))
                {
                    mLog.DebugFormat("Rep {0} doesn't exist, creating a new db", repId);
                    CreateDatabase(databaseName);
                }

                // For a SQLite module, the ordinary repository connection is used and given back
                // with ReleaseConnection. Every other case opens a non-transacted connection and
                // force-closes it, which is why the finally block repeats this same test.
                if (repId.IsModule() &&
                    mDataConn.Provider == ProviderName.sqlite)
                {
                    conn = mDataConn.GetRepositoryConnection(repId);
                }
                else
                {
                    conn = mDataConn.GetNonTransactedRepositoryConnection(repId);
                    mDataConn.DoOpenConn(conn);
                }

                // RepositoryTableExists applies per-module table prefixes when the provider needs
                // them, so the marker check finds the module's own object table.
                if (!RepositoryTableExists(conn, repId, databaseName, "object"))
                {
                    CreateTables(conn, databaseName, "repository.ddl.sql");
                }

                SetUpVersion(conn, databaseName);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateSingleRepository. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                if (repId.IsModule() &&
                    mDataConn.Provider == ProviderName.sqlite)
                {
                    mDataConn.ReleaseConnection(conn);
                }
                else if (conn != null)
                    mDataConn.ForceClose(conn);
            }
        }

        /// <summary>
        /// The prefix test ignores case, and the remainder is cut by length. For example, REP_12
        /// gives 12 and RepId(12). An empty, non-numeric or negative remainder, or one beyond the
        /// uint range (rep_, rep_abc, rep_-1), makes Convert throw, which is turned into
        /// REPDB_ID_INCORRECT.
        /// </summary>
        RepId GetRepIdFromDbName(string repositoryDbName)
        {
            if (!repositoryDbName.ToLower().StartsWith("rep_"))
                throw new CmException("REPDB_NAME_INCORRECT",
                    repositoryDbName,
                    "rep_");

            string idPart = repositoryDbName.Substring("rep_".Length);

            try
            {
                return new RepId(Convert.ToUInt32(idPart));
            }
            catch (Exception)
            {
                throw new CmException("REPDB_ID_INCORRECT",
                    repositoryDbName);
            }
        }

        /// <summary>
        /// Inserts the databaseinfo row with iobjid 1, the fixed schema version and owner -1. The
        /// Is...DbInitialized checks treat any row in this table as proof of setup. A failure is
        /// only logged, so callers carry on.
        /// </summary>
        void SetUpVersion(
            CmConnection cmconn,
            String databaseName)
        {
            try
            {
                String sqlCommand = String.Format(
                    "INSERT INTO databaseinfo (iobjid, iversion, fidowner) VALUES (1, {0} ,-1)",
                    66);

                mDataConn.ExecuteNonTransactedNonQuery(cmconn, sqlCommand);
            }
            catch (Exception ex)
            {
                mLog.Error("Error setting up databaseinfo on " + databaseName + ": " + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Seeds seid 0 as the non-group, active EVERY_USER_OR_GROUP entry, ACL 0, and one ACL
        /// entry that ties ACL 0 to seid 0 with a fixed granted mask and nothing denied. The entry
        /// is inserted last because it refers to both earlier rows. Any failure stops the remaining
        /// inserts and is only logged.
        /// </summary>
        void SetUpPermissions(
            CmConnection cmconn, 
            String databaseName)
        {
            try
            {
                String sqlCommand = "INSERT INTO seid (iseidid, scode, sgroup,sactive) VALUES (0, 'EVERY_USER_OR_GROUP', 'F','T')";
                mDataConn.ExecuteNonTransactedNonQuery(cmconn, sqlCommand);
                sqlCommand = "INSERT INTO acl(iaclid, fidcreator) VALUES(0, -1)";
                mDataConn.ExecuteNonTransactedNonQuery(cmconn, sqlCommand);
                sqlCommand = "INSERT INTO aclentry(iaclentryid, fidacl, fidseid, igranted, idenied) VALUES(0,0,0," +
                        "905969663" + ",0)";
                mDataConn.ExecuteNonTransactedNonQuery(cmconn, sqlCommand);
            }
            catch (Exception ex)
            {
                mLog.Error("Error setting initial database permissions on " + databaseName + ": " + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Maps a raw database name through the connection's naming rules and checks only that the
        /// database exists. Unlike the RepId overload, it does not check that the database is
        /// initialised.
        /// </summary>
        bool RepositoryDbExists(String repositoryDBName)
        {
            string databaseName = mDataConn.GetDatabaseName(repositoryDBName);
            return mDatabaseCreator.DatabaseExists(databaseName);
        }

        /// <summary>
        /// The elapsed time comes from Environment.TickCount. Any failure is logged and rethrown as
        /// ERROR_CANT_CREATE_DATABASE with the database name and the original message.
        /// </summary>
        void CreateDatabase(String databaseName)
        {
            try
            {
                int startTime = Environment.TickCount;
                mDatabaseCreator.CreateDb(databaseName);
                mLog.InfoFormat("Create database {0} {1} ms", databaseName, Environment.TickCount - startTime);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateDatabase. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw new CmException("ERROR_CANT_CREATE_DATABASE", databaseName, ex.Message);
            }
        }

        /// <summary>
        /// contentResourceName selects which DDL script runs: the catalog one or the per-repository
        /// one. Failures are wrapped in the same error as database creation.
        /// </summary>
        void CreateTables(CmConnection cmconn, String databaseName, string contentResourceName)
        {
            try
            {
                int startTime = Environment.TickCount;
                mDatabaseCreator.ExecuteCreateTablesScript(cmconn, databaseName, contentResourceName);
                mLog.InfoFormat("Create tables {0} {1} ms", databaseName, Environment.TickCount - startTime);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error trying to create database tables {0}: {1}", databaseName, ex.Message);
                mLog.Debug(ex.StackTrace);
                throw new CmException("ERROR_CANT_CREATE_DATABASE", databaseName, ex.Message);
            }
        }

        /// <summary>
        /// True only when databaseinfo has at least one row. Any exception, such as the table being
        /// missing, gives false instead of propagating, and the connection is force-closed on every
        /// path.
        /// </summary>
        bool IsRepositoriesDbInitialized()
        {
            CmConnection conn = mDataConn.GetNonTransactedRepositoriesConnection();
            try
            {
                mDataConn.DoOpenConn(conn);
                long id = mDataConn.ExecuteNonTransactedScalar(conn, "SELECT count(iobjid) FROM databaseinfo");
                if (id > 0)
                {
                    mLog.Debug("Db for Repositories is correctly initialized");
                }
                else
                {
                    mLog.DebugFormat("Db for Repositories is not correctly initialized. Obtained {0} as count for databaseinfo", id);
                }
                return id > 0;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error checking if Repositories db is initialized {0}", ex.Message);
                return false;
            }
            finally
            {
                mDataConn.ForceClose(conn);
            }
        }

        /// <summary>
        /// Per-repository counterpart of the catalog check, with the same rules: at least one
        /// databaseinfo row means initialised, and errors mean false.
        /// </summary>
        bool IsRepositoryDbInitialized(RepId repId)
        {
            CmConnection conn = mDataConn.GetNonTransactedRepositoryConnection(repId);
            try
            {
                mDataConn.DoOpenConn(conn);
                long id = mDataConn.ExecuteNonTransactedScalar(conn, "SELECT count(iobjid) FROM databaseinfo");
                if (id > 0)
                {
                    mLog.DebugFormat("Db for rep {0} is correctly initialized", repId);
                }
                else
                {
                    mLog.DebugFormat("Db for rep {0} is not correctly initialized. Obtained {1} as count for databaseinfo", repId, id);
                }
                return id > 0;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error checking if db for rep {0} is initialized {1}", repId, ex.Message);
                return false;
            }
            finally
            {
                mDataConn.ForceClose(conn);
            }
        }


        public bool RepositoriesDatabaseExists()
        {
            return RepositoriesDbExists();
        }

        public bool RepositoriesDbExists()
        {
            string databaseName = mDataConn.GetRepositoriesDatabaseName();
            return mDatabaseCreator.DatabaseExists(databaseName);
        }

        /// <summary>
        /// True only when the database both exists and holds a databaseinfo row. GetNewRepId relies
        /// on this, so an existing but uninitialised database does not block an id.
        /// </summary>
        public bool RepositoryDbExists(RepId repId)
        {
            string databaseName = mDataConn.GetRepositoryDatabaseName(repId);

            if (!mDatabaseCreator.DatabaseExists(databaseName))
            {
                mLog.DebugFormat("Database for repId {0} doesn't exist", repId);
                return false;
            }

            return IsRepositoryDbInitialized(repId);
        }

        public bool WorkspaceDbExists()
        {
            string databaseName = mDataConn.GetWorspaceDatabaseName();
            return mDatabaseCreator.DatabaseExists(databaseName);
        }

        /// <summary>
        /// Builds the repository's own object with id -1, ACL 0, type Repository and the name as
        /// its comment. A new object is stamped with the current time. An update keeps the stored
        /// timestamp when the old object is found, and otherwise falls back to the current time.
        /// </summary>
        void SaveRepositoryInternalInfo(RepId repId, Repository newRep, bool bIsNew)
        {
            RepObject repObject = new RepObject();

            repObject.ObjId = -1;
            repObject.GUID = newRep.GUID;
            repObject.Owner = newRep.Owner;
            repObject.FIdAcl = 0;
            repObject.Type = (short)Type.Repository;
            repObject.TimeStamp = SystemDateTime.GetDateTime();

            if (!bIsNew)
            {
                RepObject oldObject = mDataQuery.GetRepObject(repId, -1);
                if (oldObject != null)
                {
                    repObject.TimeStamp = oldObject.TimeStamp;
                }
            }

            repObject.Comment = newRep.Name;

            mDataStore.SaveRepositoryInternalInfo(repId, repObject, bIsNew);
        }

        /// <summary>
        /// Asks the catalog for a fresh object id on each pass. repExists is only computed when
        /// dbExists is true, so in effect the loop repeats while the candidate's database exists
        /// and is initialised. It ends only when the returned id reaches one without such a
        /// database.
        /// </summary>
        RepId GetNewRepId()
        {
            RepId repId;
            bool dbExists;
            bool repExists;

            do
            {
                long lastRepObjectId = mRepositoryQuery.GetNextRepositoriesObjectId();
                repId = new RepId((uint)lastRepObjectId);
                dbExists = RepositoryDbExists(repId);

                repExists = false;
                if (dbExists)
                    repExists = mRepositoryQuery.GetRepository(repId) != null;
            }
            while (repExists || dbExists);

            return repId;
        }

        /// <summary>
        /// Starts from the highest module id in the catalog for this repository and pre-increments,
        /// so the first candidate is that maximum plus 1. Candidates keep rising while
        /// DatabaseCreator reports the module as existing. For example, a maximum of 3 with module
        /// 4 already present returns 5, and a maximum of 0 returns 1.
        /// </summary>
        uint GetNextModuleId(long parentRepository)
        {
            uint nextModuleId = GetNextModuleIdFromRepositories(parentRepository);

            // Ensure the module database doesn't already exist
            // First valid moduleId is 1 ( 0 is used for root module )
            RepId candidateModuleId;

            do
            {
                candidateModuleId = new RepId((uint)parentRepository);
                candidateModuleId.ModuleId = ++nextModuleId;
            }
            while (mDatabaseCreator.ModuleExists(mDataQuery, candidateModuleId));

            return nextModuleId;
        }

        /// <summary>
        /// The parent id is formatted straight into the query. The pooled repositories connection
        /// is released even when the scalar conversion throws.
        /// </summary>
        uint GetNextModuleIdFromRepositories(long parentRepository)
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                string sqlStatement =
                    string.Format("SELECT MAX(imoduleid) FROM repository rep WHERE rep.iobjid = {0}", parentRepository);
                return Convert.ToUInt32(mDataConn.ExecuteScalar(conn, sqlStatement));
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// When the provider stores modules as prefixed tables, the table name is built by
        /// expanding the [MODULE] placeholder for this RepId with the connection's module separator
        /// before the existence check.
        /// </summary>
        bool RepositoryTableExists(CmConnection conn, RepId repId, string dbName, string tableName)
        {
            if (!mDataConn.IsModuleConversionNeeded)
                return mDatabaseCreator.TableExists(conn, dbName, tableName);

            string convertedTableName = 
                ModuleQueryConverter.ConvertPrefixedTable(repId, "[MODULE]" + tableName, mDataConn.ModuleSeparator);

            return mDatabaseCreator.TableExists(conn, dbName, convertedTableName);
        }

        DatabaseCreator mDatabaseCreator;
        DataConnection mDataConn;

        RepositoryQuery mRepositoryQuery;
        SqlDataQuery mDataQuery;
        SqlDataStore mDataStore;
        RepositoryWriter mRepositoryWriter;
        IAclQuery mAclQuery;

        /// <summary>
        /// Tested by runtime type before SQL-only calls such as importing users from a reconnected
        /// database.
        /// </summary>
        ISeidActivator mSeidActivator;

        static readonly ILog mLog = LogManager.GetLogger("RepositoryStore");
    }
}
