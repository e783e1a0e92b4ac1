/*
 * Supplies the shared database access layer that concrete providers extend, plus plain row classes
 * for the data tables. Database names are built from an optional organization, a configured prefix
 * and suffix, and a base name, then formatted into a cached connection-string template.
 * Connections come from the SQLTransactionManager when it reports itself initialized, otherwise
 * they are created and opened here. Command, reader and scalar helpers route creation and release
 * through that same manager in transacted mode, or dispose directly when it is not.
 * GetRepositoryConnection reads the upgrade manager, so SetUpgradeManager has to run before it.
 */
using System;
using System.Data;
using System.Data.Common;

using Codice.CM.Common;
using Codice.CM.Data.Sequence;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Data
{
  /// <summary>
  /// Concrete providers supply the parameter prefix, transactions, data set and table loading,
  /// default connection settings and the creation of raw connections; everything else here is built
  /// on those hooks.
  /// </summary>
  public abstract class DataConnection
  {
    internal const string WORKSPACES_DATABASE = "workspaces";
    internal const string REPOSITORIES_DATABASE = "repositories";
    /// <summary>
    /// Joined to the repository id before the organization, prefix and suffix are applied, so a
    /// repository with Id 7 starts out as "rep_7".
    /// </summary>
    internal const string REPOSITORY_PREFFIX = "rep_";

    /// <summary>
    /// Appended by BuildDBFilePath after the database name.
    /// </summary>
    internal const string PLASTIC_DB_FILE_EXTENSION = ".plastic";

    internal abstract char GetParametersNamePrefix();

    internal abstract IDbTransaction BeginTransaction(CmConnection conn);

    internal abstract DataSet GetDataSet(CmCommand cmd);

    internal abstract DataTable GetDataTable(CmCommand cmd);

    protected abstract string GetDefaultConnectionString();

    protected abstract string GetDefaultConnectionEncoding();

    /// <summary>
    /// ValidateConectionString searches the configured string for this key to decide whether an
    /// encoding is already named.
    /// </summary>
    protected abstract string GetConnectionEncodingKey();

    /// <summary>
    /// Appended before the default encoding when the configured string does not already end with
    /// it.
    /// </summary>
    protected abstract string GetConnectionValuesSeparator();

    internal abstract CmConnection CreateConnection(
        string databaseName,
        string connectionString);

    public virtual char ModuleSeparator { get { return MODULE_SEPARATOR; } }

    public ProviderName Provider { get { return mProviderName; } }

    // NOTE: If you want to override this in your provider
    //       don't forget to override VirtualPath as well
    public virtual string GetRepositoryDatabaseName(RepId repId)
    {
      // Example: Id 7, organization "org1", prefix "p" and empty suffix give "p" + "org1_rep_7" =
      // "porg1_rep_7".
      return GetDatabaseName(
          string.Format("{0}{1}", REPOSITORY_PREFFIX, repId.Id));
    }

    internal ISequencer Sequencer { get { return mSequencer; } }

    protected DataConnection(ConnectionConfig connConfig, IsolationLevel defaultLevel)
    {
      // Assigned first because GetIsolationLevel below reads the isolation level from this config.
      mConnectionConfig = connConfig;

      mProviderName = connConfig.ConfigParams.ProviderName;

      // UsingTransactions asks this manager whether it is initialized, so every transacted or
      // non-transacted branch in this class depends on it.
      mTransactionManager = new SQLTransactionManager(this);

      ((ITransactionOperations)mTransactionManager).Initialize();

      // A configured isolation level overrides the provider's default; see GetIsolationLevel.
      mIsolationLevel = GetIsolationLevel(defaultLevel);
    }

    internal ConnectionConfig Config { get { return mConnectionConfig; } }

    /// <summary>
    /// Required before any GetRepositoryConnection call, which dereferences this manager.
    /// </summary>
    internal void SetUpgradeManager(IUpgradeManager upgradeManager)
    {
      mUpgradeManager = upgradeManager;
    }
    internal void SetSequencer(ISequencer sequencer)
    {
      mSequencer = sequencer;
    }

    /// <summary>
    /// Returns the same manager object as GetTransactionManager, typed as the public interface.
    /// </summary>
    public Codice.CM.Server.ITransactionOperations GetTransactionOperations()
    {
      return mTransactionManager;
    }

    internal SQLTransactionManager GetTransactionManager()
    {
      return mTransactionManager;
    }

    internal virtual bool IsModuleConversionNeeded
    {
      get { return true; }
    }

    internal virtual void CommitTransaction(CmConnection cmconn, IDbTransaction t)
    {
      t.Commit();
    }

    internal virtual void RollbackTransaction(CmConnection cmconn, IDbTransaction t)
    {
      t.Rollback();
    }

    /// <summary>
    /// Refuses repositories the upgrade manager reports as not upgraded, throwing with the repId.
    /// Otherwise it obtains a connection that may be reused from the transaction manager, and tags
    /// it with the repository id.
    /// </summary>
    public CmConnection GetRepositoryConnection(RepId repId)
    {
      //Validate if repository is ready to connect and return a connection
      if (!mUpgradeManager.IsRepositoryUpgraded(repId))
        throw new CmException("REPOSITORY_WASNT_UPGRADED_CORRECTLY", repId);

      string databaseName = GetRepositoryDatabaseName(repId);
      string connectionString = GetConnectionString(databaseName);
      CmConnection cmconn = GetConnection(databaseName, connectionString);
      cmconn.SetRepId(repId);
      return cmconn;
    }

    public CmConnection GetRepositoriesConnection()
    {
      string databaseName = GetRepositoriesDatabaseName();
      return GetConnection(databaseName, GetConnectionString(databaseName));
    }

    /// <summary>
    /// Calls CreateConnection directly rather than GetConnection, so OpenConnection is not invoked
    /// and no transaction is begun by this class; the caller still receives a connection marked as
    /// in use.
    /// </summary>
    public CmConnection GetNonTransactedRepositoryConnection(RepId repId)
    {
      string databaseName = GetRepositoryDatabaseName(repId);
      string connectionString = GetConnectionString(databaseName);
      CmConnection cmconn = CreateConnection(databaseName, connectionString);
      cmconn.SetRepId(repId);
      cmconn.SetAsInUse();
      //No Transactions
      return cmconn;
    }

    internal CmConnection GetWorkspacesConnection()
    {
      string databaseName = GetWorspaceDatabaseName();
      return GetConnection(databaseName, GetConnectionString(databaseName));
    }

    /// <summary>
    /// Same path as the repository variant but for the shared repositories database; no repository
    /// id is attached.
    /// </summary>
    internal CmConnection GetNonTransactedRepositoriesConnection()
    {
      string databaseName = GetRepositoriesDatabaseName();
      CmConnection cmconn = CreateConnection(
          databaseName, GetConnectionString(databaseName));
      cmconn.SetAsInUse();
      //No Transactions
      return cmconn;
    }

    internal virtual string GetRepositoriesDatabaseName()
    {
      return GetDatabaseName(REPOSITORIES_DATABASE);
    }

    internal string GetWorspaceDatabaseName()
    {
      return GetDatabaseName(WORKSPACES_DATABASE);
    }

    /// <summary>
    /// Empty input falls back to the default string unchanged. A string without the encoding key
    /// gets the separator (if missing) and the default encoding appended. A string with the key but
    /// not the default encoding text throws INVALID_CONNECTION_ENCODING. Example with separator ";"
    /// and default encoding "E=x": "Db={0}" becomes "Db={0};E=x".
    /// </summary>
    private string ValidateConectionString(string connectionString,
        string defaultConnectionString)
    {
      if (connectionString == string.Empty)
        return defaultConnectionString;

      string outputConnStr = connectionString;

      if (outputConnStr.IndexOf(GetConnectionEncodingKey()) == -1)
      {
        if (!outputConnStr.EndsWith(GetConnectionValuesSeparator()))
          outputConnStr += GetConnectionValuesSeparator();

        outputConnStr += GetDefaultConnectionEncoding();
      }
      else if (outputConnStr.IndexOf(GetDefaultConnectionEncoding()) == -1)
      {
        throw new CmException("INVALID_CONNECTION_ENCODING");
      }

      return outputConnStr;
    }

    /// <summary>
    /// The validated template is read and cached on first use, so later config changes are not
    /// seen. Each call formats it with the database name at {0}; other unescaped braces would make
    /// string.Format throw.
    /// </summary>
    internal virtual string GetConnectionString(string databaseName)
    {
      if (mConnectionString == null)
      {
        mConnectionString =
            mConnectionConfig.ConfigParams.GetConnectionString();
        mConnectionString =
            ValidateConectionString(mConnectionString, GetDefaultConnectionString());
      }

      return string.Format(mConnectionString, databaseName);
    }

    /// <summary>
    /// Keeps its own cache separate from the normal connection string; when no admin string is
    /// configured, the fallback is only the default encoding (see GetDefaultAdminConnectionString).
    /// </summary>
    internal virtual string GetAdminConnectionString(string databaseName)
    {
      if (mAdminConnectionString == null)
      {
        mAdminConnectionString = mConnectionConfig.ConfigParams.GetAdminConnectionString();
        mAdminConnectionString = ValidateConectionString(
            mAdminConnectionString, GetDefaultAdminConnectionString());
      }

      return string.Format(mAdminConnectionString, databaseName);
    }

    /// <summary>
    /// In transacted mode the connection stays open after being marked available, because
    /// CloseConnection closes it only when transactions are not used.
    /// </summary>
    public void ReleaseConnection(CmConnection conn)
    {
      conn.SetAsAvailable();
      CloseConnection(conn);
    }

    public void ExecuteNonQuery(CmConnection cmconn, string commandText)
    {
      // CreateCommand lets the transaction manager supply the command, and the finally block hands
      // it back through ReleaseCommand even when execution throws.
      CmCommand cmd = CreateCommand(
          cmconn,
          EnumCommandType.cmdNormal);

      cmd.CommandText = commandText;
      try
      {
        ExecuteNonQuery(cmconn, cmd);
      }
      finally
      {
        ReleaseCommand(cmconn, cmd);
      }
    }

    internal void ExecuteNonTransactedNonQuery(CmConnection conn, string query)
    {
      // BuildCommand bypasses the transaction manager, so the command is disposed here with
      // DisposeCommand rather than ReleaseCommand.
      CmCommand cmd = BuildCommand(conn, EnumCommandType.cmdNormal);
      cmd.CommandText = query;
      try
      {
        cmd.ExecuteNonQuery();
      }
      finally
      {
        cmd.DisposeCommand();
      }
    }

    internal Int64 ExecuteNonTransactedScalar(CmConnection conn, string query)
    {
      CmCommand cmd = BuildCommand(conn, EnumCommandType.cmdNormal);
      cmd.CommandText = query;
      try
      {
        return ExecuteScalarInt64(conn, cmd);
      }
      finally
      {
        cmd.DisposeCommand();
      }
    }

    /// <summary>
    /// On failure it logs the query, the connection string and the isolation level ("Invalid
    /// transaction" when the command has none) before rethrowing with the original stack trace.
    /// </summary>
    internal int ExecuteNonQuery(CmConnection cmconn, CmCommand command)
    {
      try
      {
        return command.ExecuteNonQuery();
      }
      catch(Exception ex)
      {
        IDbTransaction transaction = command.Cmd.Transaction;
        string isolationLevel = transaction == null ? "Invalid transaction" :
          transaction.IsolationLevel.ToString();
        mLog.ErrorFormat("Error in ExecuteNonQuery. Query {0}\n{1}\n{2}\n{3}\n{4}\n",
            command.CommandText, cmconn.Conn.ConnectionString, isolationLevel,
            ex.Message, ex.StackTrace);
        throw;
      }
    }

    /// <summary>
    /// Advances to the first row before returning, so callers read that row without calling Read
    /// first. When there is no row the reader is released and null is returned.
    /// </summary>
    internal CmDataReader GetReaderFromQuery(
        CmConnection cmconn,
        string query)
    {
      CmDataReader dr = ExecuteReader(cmconn, query);

      if (dr != null && !dr.Read())
      {
        ReleaseReader(dr);
        return null;
      }

      return dr;
    }

    public virtual CmDataReader ExecuteReader(CmConnection cmconn, string query)
    {
      CmCommand cmd = CreateCommand(
          cmconn,
          EnumCommandType.cmdNormal);

      cmd.CommandText = query;
      return ExecuteReader(cmconn, cmd);
    }

    /// <summary>
    /// Example: a query yielding 42 returns 42; when ObjectManager.CheckNull yields null the result
    /// is -1.
    /// </summary>
    public virtual Int64 ExecuteScalarInt64(CmConnection conn, string query)
    {
      object result = ObjectManager.CheckNull(ExecuteScalar(conn, query));

      if (result == null)
        return -1;

      return Convert.ToInt64(result);
    }

    public virtual CmDataReader ExecuteReader(
        CmConnection conn,
        CmCommand command)
    {
      try
      {
        // The reader is built from the command and this connection object; any failure during
        // construction is logged with the query and rethrown.
        return new CmDataReader(conn, command, this);
      }
      catch(Exception ex)
      {
        mLog.ErrorFormat(
            "Error in ExecuteReader. Query {0}\n{1}\n{2}\n",
            command.Cmd.CommandText,
            ex.Message,
            ex.StackTrace);
        throw;
      }
    }

    internal Int64 ExecuteScalarInt64(CmConnection conn, CmCommand command)
    {
      object result = ObjectManager.CheckNull(ExecuteScalar(conn, command));

      if (result == null)
        return -1;

      return Convert.ToInt64(result);
    }

    internal object ExecuteScalar(CmConnection cmconn, string query)
    {
      // Mirrors the string overload of ExecuteNonQuery: the command is created through
      // CreateCommand and released in finally.
      CmCommand cmd = CreateCommand(
          cmconn,
          EnumCommandType.cmdNormal);

      cmd.CommandText = query;
      try
      {
        return ExecuteScalar(cmconn, cmd);
      }
      finally
      {
        ReleaseCommand(cmconn, cmd);
      }
    }


    internal object ExecuteScalar(CmConnection cmconn, CmCommand command)
    {
      try
      {
        return command.ExecuteScalar();
      }
      catch(Exception ex)
      {
        mLog.ErrorFormat("Error in ExecuteScalar. Query {0}\n{1}\n{2}\n",
            command.Cmd.CommandText, ex.Message, ex.StackTrace);
        throw;
      }
    }

    /// <summary>
    /// The transaction manager is finished before the provider hook runs; the base
    /// DoCloseAllConnections does nothing.
    /// </summary>
    internal void CloseAllConnections()
    {
      ((ITransactionOperations)mTransactionManager).Finish();

      DoCloseAllConnections();
    }

    /// <summary>
    /// One static logger is shared by every provider instance.
    /// </summary>
    static protected readonly ILog mLog = LogManager.GetLogger("DataConnection");

    internal virtual string GetDatabaseFilePath(string dbFullName)
    {
      return BuildDBFilePath(dbFullName);
    }

    internal virtual string GetDatabaseName(string dbName)
    {
      return BuildDBFullName(dbName);
    }

    /// <summary>
    /// Example: organization "org1", prefix "p", suffix "_s" turn "workspaces" into
    /// "porg1_workspaces_s"; without an organization the result is "pworkspaces_s".
    /// </summary>
    protected string BuildDBFullName(string dbName)
    {
      string organization = OrganizationContext.GetCurrentOrganization();

      if (!String.IsNullOrEmpty(organization))
        dbName = organization + "_" + dbName;

      return GetDatabasePrefix() + dbName + GetDatabaseSuffix();
    }

    /// <summary>
    /// Example: path "C:\data" and name "rep_7" give "C:\data\rep_7.plastic". The separator is
    /// chosen from the configured path itself, not from the running platform.
    /// </summary>
    protected string BuildDBFilePath(string dbName)
    {
      string path = GetServerDBPath();
      char pathSeparator = GetPathSeparator(path);
      return path + pathSeparator + dbName + PLASTIC_DB_FILE_EXTENSION;
    }

    /// <summary>
    /// A '/' anywhere wins over '\\'; the platform separator is used only when the path is null or
    /// contains neither.
    /// </summary>
    private char GetPathSeparator(string path)
    {
      char result = System.IO.Path.DirectorySeparatorChar;

      if (path != null)
      {
        if (path.IndexOf('/') > -1)
          result = '/';
        else
          if (path.IndexOf('\\') > -1)
            result = '\\';
      }

      return result;
    }

    /// <summary>
    /// In transacted mode the manager may hand out its own command tied to the connection's
    /// transaction; otherwise a fresh command is built.
    /// </summary>
    public CmCommand CreateCommand(CmConnection cmconn, EnumCommandType commandType)
    {
      if (!UsingTransactions())
        return BuildCommand(cmconn, commandType);

      return mTransactionManager.CreateCommand(cmconn, commandType);
    }

    internal virtual CmCommand BuildCommand(CmConnection cmconn, EnumCommandType commandType)
    {
      return new CmCommand(cmconn, commandType, this);
    }

    internal ConnectionConfig GetConnectionConfig()
    {
      return mConnectionConfig;
    }

    protected virtual int GetCommandTimeout()
    {
      return mConnectionConfig.ConfigParams.GetCommantTimeout();
    }

    /// <summary>
    /// A configured value of -1 leaves the provider's own timeout untouched; the config is read on
    /// each call.
    /// </summary>
    internal void UpdateCommandTimeout(IDbCommand cmd)
    {
      if (GetCommandTimeout() == -1)
        return;

      cmd.CommandTimeout = GetCommandTimeout();
    }

    /// <summary>
    /// Must mirror how the command was created: commands from the transaction manager go back to
    /// it, others are disposed. A null command is ignored so finally blocks can call this
    /// unconditionally.
    /// </summary>
    public void ReleaseCommand(CmConnection cmconn, CmCommand command)
    {
      if (command == null)
        return;

      if (UsingTransactions())
        mTransactionManager.ReleaseCommand(cmconn, command);
      else
        command.Cmd.Dispose();
    }

    /// <summary>
    /// Clearing Command after releasing it makes a second call close the reader again without
    /// releasing the command twice.
    /// </summary>
    public void ReleaseReader(CmDataReader reader)
    {
      if (reader == null)
        return;

      reader.Close();
      if (reader.Command != null)
      {
        ReleaseCommand(reader.CmConnection, reader.Command);
        reader.Command = null;
      }
    }

    internal virtual string GetStringEscaped(string textField)
    {
      if (textField == null)
        return null;

      // Doubles single quotes for SQL string literals, e.g. "it's" becomes "it''s"; null stays
      // null.
      return textField.Replace("'", "''");
    }

    /// <summary>
    /// The base keeps parameter text unchanged; providers may override.
    /// </summary>
    internal virtual string GetParamStringEscaped(string paramText)
    {
      return paramText;
    }

    internal virtual void UpdateTransactionUsage()
    {
      mTransactionManager.UpdateTransactionUsage();
    }

    /// <summary>
    /// Every transacted versus direct branch in this class depends on this check.
    /// </summary>
    private bool UsingTransactions()
    {
      return mTransactionManager.Initialized();
    }

    /// <summary>
    /// Closes only the underlying connection, and only when one exists.
    /// </summary>
    internal virtual void ForceClose(CmConnection conn)
    {
      if (conn.Conn != null)
        conn.Conn.Close();
    }

    protected virtual string GetDefaultAdminConnectionString()
    {
      return GetDefaultConnectionEncoding();
    }

    protected virtual void DoCloseAllConnections()
    {}

    protected string GetDatabasePrefix()
    {
      return mConnectionConfig.ConfigParams.GetDatabasePrefix();
    }

    protected string GetDatabaseSuffix()
    {
      return mConnectionConfig.ConfigParams.GetDatabaseSuffix();
    }

    protected string GetServerDBPath()
    {
      return mConnectionConfig.ConfigParams.GetServerDBPath();
    }

    /// <summary>
    /// Clears the destination first so repeated copies do not accumulate parameters; name, value,
    /// direction and DbType are copied into parameters created by the destination command.
    /// </summary>
    protected virtual void CopyCommandParameters(IDbCommand sourceCommand, IDbCommand destCommand)
    {
      destCommand.Parameters.Clear();

      foreach(IDataParameter sourceParameter in sourceCommand.Parameters)
      {
        IDataParameter destParameter = destCommand.CreateParameter();

        destParameter.ParameterName = sourceParameter.ParameterName;
        destParameter.Value = sourceParameter.Value;
        destParameter.Direction = sourceParameter.Direction;
        destParameter.DbType = sourceParameter.DbType;

        destCommand.Parameters.Add(destParameter);
      }
    }

    /// <summary>
    /// A connection the transaction manager already holds for this database name is reused.
    /// Otherwise a new one is created and opened, which also begins a transaction in transacted
    /// mode. Either way it ends up marked in use.
    /// </summary>
    private CmConnection GetConnection(string databaseName, string connstr)
    {
      CmConnection cmconn = null;

      if (UsingTransactions())
        cmconn = mTransactionManager.GetConnection(databaseName);

      if (cmconn == null)
      {
        cmconn = CreateConnection(databaseName, connstr);
        OpenConnection(cmconn);
      }

      cmconn.SetAsInUse();
      return cmconn;
    }

    /// <summary>
    /// On failure the connection is force-closed with errors from that close ignored, so the caller
    /// sees ERROR_DATABASE_OPEN carrying the server name and the original message. The stack trace
    /// is logged only at debug level.
    /// </summary>
    internal CmConnection OpenConnection(CmConnection cmconn)
    {
      try
      {
        DoOpenConn(cmconn);

        if (UsingTransactions())
          mTransactionManager.BeginTransaction(cmconn);

        return cmconn;
      }
      catch(Exception ex)
      {
        mLog.ErrorFormat("There was a problem in OpenConnection. {0} [{1}]",
          ex.Message, cmconn.DatabaseName);
        mLog.DebugFormat("There was a problem in OpenConnection. {0}",
          ex.StackTrace);
        try
        {
          ForceClose(cmconn);
        }
        catch
        {} // Ignore intentionally

        throw new CmException("ERROR_DATABASE_OPEN",
          ServerSettings.Get().GetFullServer(), ex.Message);
      }
    }

    internal virtual void DoOpenConn(CmConnection cmconn)
    {
      cmconn.Conn.Open();
    }

    /// <summary>
    /// An empty setting keeps the provider default. Parsing ignores case, so "readcommitted" yields
    /// IsolationLevel.ReadCommitted; a name that fails to parse is logged and the default is used.
    /// </summary>
    protected IsolationLevel GetIsolationLevel(IsolationLevel defaultLevel)
    {
      string isolationLevelName =
        mConnectionConfig.ConfigParams.GetIsolationLevel();

      if (String.IsNullOrEmpty(isolationLevelName))
      {
        mLog.InfoFormat("Using default isolation level: '{0}'", defaultLevel);
        return defaultLevel;
      }

      try
      {
        IsolationLevel configuredIsolationLevel = (IsolationLevel)
          Enum.Parse(typeof(IsolationLevel), isolationLevelName, true);

        mLog.InfoFormat("Isolation level set to '{0}'", configuredIsolationLevel);
        return configuredIsolationLevel;
      }
      catch
      {
        mLog.InfoFormat("Isolation level '{0}' doesn't exist, using '{1}'",
            isolationLevelName, defaultLevel);
        return defaultLevel;
      }
    }

    /// <summary>
    /// In transacted mode the connection is left open for the transaction manager to finish.
    /// </summary>
    private CmConnection CloseConnection(CmConnection cmconn)
    {
      if (!UsingTransactions())
        ForceClose(cmconn);

      return cmconn;
    }

    const char MODULE_SEPARATOR = '_';

    protected ConnectionConfig mConnectionConfig;

    protected SQLTransactionManager mTransactionManager;

    protected ISequencer mSequencer;

    protected IsolationLevel mIsolationLevel;

    ProviderName mProviderName;

    IUpgradeManager mUpgradeManager;

    /// <summary>
    /// Null until the first GetConnectionString call, after which it holds the validated template
    /// containing {0}.
    /// </summary>
    private string mConnectionString;
    private string mAdminConnectionString;
  }

  ////////////////////////////////////////////////////////////////////
  #region Table classes

  public sealed class CMAttribute : DataObjectBase
  {
    public string Name;
  }

  public class AttributeRealization : DataObjectBase
  {
    public long FIdAttribute;
    public long FIdSourceObject;

    public string Value;
  }

  public class Item : DataObjectBase
  {
    public short Type;
  }

  public sealed class Marker : DataObjectBase
  {
    public string Name;
    public long FIdChangeset;
  }

  public sealed class RepObject : DataObjectBase
  {
    public short Type;
    public string Comment;
    public DateTime TimeStamp;
    public string Name;
    public long FIdAcl;
    public SEID Owner;
    public long FIdOwner;
  }

  public sealed class Changeset : DataObjectBase
  {
    public Int64 IChangesetId;
    public Int64 IParentId;
    public Int64 FIdBranch;
    public Int64 FIdRootRevision;
    public bool bIsComplete;
  }

  public sealed class Revision : DataObjectBase
  {
    public Int64 Size;
    public Int64 FIdItem;
    public Int64 FIdParentRevision;
    public Int64 FIdBranch;
    public string Hash;
    public Int64 FIdChangeset;
    //only for replicated, cloaked and merge tracking. 0 Normal, 1 replicated
    // Cloaked is a revision that exists only in Items for the use
    // of objects in ObjectTableQuery. There is no need to have a
    // revision tree for cloaked objects, so the parent of a single
    // cloaked revision will always be 0.
    public short Type;
  }

  public class Branch : DataObjectBase
  {
    public string Name;
    public Int64 FIdParent;
    public bool bIsSmart;
    /// <summary>
    /// Starts at -1 rather than 0 until a changeset id is assigned.
    /// </summary>
    public Int64 IChangesetId = -1;
  }

  public sealed class Link : DataObjectBase
  {
    public string Name;
  }

  public sealed class LinkRealization : DataObjectBase
  {
    public long FIdLink;
    public long FIdSourceObject;
    public long FIdDestinationObject;
  }

  public class MoveRealization : DataObjectBase
  {
    public long FIdItem;
    public long FIdSourceDirectoryRevision;
    public string SourceCMPath;
    public long FIdDestinationDirectoryRevision;
    public string DestinationCMPath;
  }

  public sealed class Review : DataObjectBase
  {
    public string Title;
    public DateTime ModifiedTimeStamp;
    public long FIdAssignee;
    public long FIdTarget;
    public int TargetType;
    public int Status;
    public SEID Assignee;
  }

  public sealed class ReviewComment : DataObjectBase
  {
    public long FIdReview;
    public long FIdRevision;
    public string LocationSpec;
    public Codice.CM.Common.CodeReviewCommentType Type;
    /// <summary>
    /// These ids start at -1 rather than 0 when they are not set.
    /// </summary>
    public long FIdParentComment = -1;

    public long FIdChangeset = -1;
    public long FIdAppliedInChangeset = -1;
  }
  #endregion
}
