using System;
using System.Data;

using Codice.LogWrapper;
using Codice.CM.Common;

namespace Codice.CM.Data
{
    /// <summary>
    /// Cache manager for databases commands.
    /// </summary>
    public class CmCommand
    {
        /// <summary>
        /// Executes a SQL statement against the connection and returns the number of rows affected. 
        /// </summary>
        /// <returns>
        /// The number of rows affected.
        /// </returns>
        public virtual int ExecuteNonQuery()
        {
            // CmException passes through unchanged so its error key reaches the caller; any other
            // exception is logged and then rebuilt by BuildDBException.
            try
            {
                return DoExecuteNonQuery();
            }
            catch (Exception e)
            {
                LogExecuteNonQueryError(e);

                // Only the log call runs before this branch, so CmException keeps its original
                // type and stack trace.
                if (e is CmException)
                    throw;
                throw BuildDBException(e);
            }
        }

        /// <summary>
        /// Executes the command associated to the Cache Manager Command and returns a DBCommand.
        /// </summary>
        /// <returns>
        /// A Data Reader.
        /// </returns>
        internal virtual IDataReader ExecuteReader()
        {
            try
            {
                return DoExecuteReader();
            }
            catch (Exception e)
            {
                LogExecuteReaderError(e);

                if (e is CmException)
                    throw;
                throw BuildDBException(e);
            }
        }

        /// <summary>
        /// Executes the command associated to the Cache Manager Command and returns an object.
        /// </summary>
        /// <returns>
        /// The result of the execution.
        /// </returns>
        internal virtual object ExecuteScalar()
        {
            try
            {
                return DoExecuteScalar();
            }
            catch (Exception e)
            {
                LogExecuteScalarError(e);

                if (e is CmException)
                    throw;
                throw BuildDBException(e);
            }
        }

        /// <summary>
        /// Gets the underlying Command
        /// </summary>
        /// <value>The underlying command.</value>
        public IDbCommand Cmd
        {
            get
            {
                return mCommand;
            }
        }

        /// <summary>
        /// Gets the Command Text.
        /// </summary>
        /// <value>The SQL query or stored procedure.</value>
        public string CommandText
        {
            get
            {
                return mCommand.CommandText;
            }
            set
            {
                // Conversion happens only when the connection is bound to a valid repository and
                // the data connection asks for module conversion; otherwise the text is stored as
                // given.
                if (mCmConn.RepId.Equals(RepId.Invalid) ||
                    !mDataConn.IsModuleConversionNeeded)
                {
                    mCommand.CommandText = value;
                    return;
                }

                // Convert the query according to the repository configuration
                // (link between repository and contribution tables)
                mCommand.CommandText = ModuleQueryConverter.Convert(
                    mCmConn.RepId, value, mDataConn.ModuleSeparator);
            }
        }

        /// <summary>
        /// Gets the collection of parameters associated with the command.
        /// </summary>
        /// <value>The Data Parameter Collection.</value>
        public IDataParameterCollection Parameters
        {
            get
            {
                return mCommand.Parameters;
            }
        }

        /// <summary>
        /// Creates a new parameter object.
        /// </summary>
        /// <returns>
        /// The new created parameter.
        /// </returns>
        internal IDbDataParameter CreateParameter()
        {
            return mCommand.CreateParameter();
        }

        /// <summary>
        /// Creates the parameter, names it and adds it to the command in one step, so callers only
        /// need to set the value.
        /// </summary>
        internal IDbDataParameter AddNewParameter(string paranName)
        {
            IDbDataParameter param = mCommand.CreateParameter();
            param.ParameterName = paranName;
            mCommand.Parameters.Add(param);
            return param;
        }
        /// <summary>
        /// Dispose the Underlying DbCommand and close the Connection
        /// </summary>
        internal void DisposeCommand()
        {
            // A second call returns at once, so calling this twice is harmless.
            if (mDisposed)
                return;
            if (mCommand != null)
            {
                // The connection is detached before Dispose so that disposing the command leaves
                // the connection open for reuse.
                mCommand.Connection = null;
                mCommand.Dispose();
            }
            mDisposed = true;
        }

        /// <summary>
        /// Gets the type of the command.
        /// </summary>
        /// <value>The command type.</value>
        internal EnumCommandType CmdType
        {
            get
            {
                return mType;
            }
        }

        /// <summary>
        /// Gets the UsageUpdater associated to the command
        /// </summary>
        /// <value>The usage updater.</value>
        internal TransactionUsageUpdater UsageUpdater
        {
            get
            {
                return mUsageUpdater;
            }
        }

        /// <summary>
        /// Gets the command with all the query parameters for logging purposes.
        /// </summary>
        internal string GetCommandTextForLogging()
        {
            // Returns an empty string when there is no command, so the error log paths never throw
            // while formatting.
            if (mCommand == null)
                return string.Empty;

            string commandText = mCommand.CommandText;

            if (mCommand.Parameters == null || mCommand.Parameters.Count == 0)
                return commandText;

            // Parameters are appended as "name=[value]" pairs separated by commas; the trailing
            // comma is removed afterwards, e.g. "SELECT ... (@a=[1],@b=[x])".
            commandText += " (";

            foreach (IDbDataParameter param in mCommand.Parameters)
            {
                commandText += GetParameterTextForLogging(param) + ",";
            }

            // There is at least one parameter here, so the last character is always the trailing
            // comma.
            commandText = commandText.Remove(commandText.Length - 1);

            commandText += ")";

            return commandText;
        }

        /// <summary>
        /// Constructor. Should only be invoked from a Cache Manager Connection
        /// </summary>
        internal CmCommand(CmConnection cmconn, EnumCommandType type, DataConnection conn)
        {
            mType = type;
            // The command is created on the wrapped connection, so it runs against whichever
            // database that CmConnection points to.
            mCommand = cmconn.Conn.CreateCommand();
            mDataConn = conn;
            mCmConn = cmconn;
            mUsageUpdater = new TransactionUsageUpdater(conn);
            // Update CommandTimeout according to the config params.
            mDataConn.UpdateCommandTimeout(mCommand);
        }

        /// <summary>
        /// Executes a SQL statement against the connection and returns the number of rows affected. 
        /// </summary>
        /// <returns>
        /// The number of rows affected.
        /// </returns>
        protected int DoExecuteNonQuery()
        {
            // Usage is recorded before executing, so a failed statement still counts as use of the
            // transaction.
            mUsageUpdater.UpdateTransactionUsage();

            return mCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Executes the command associated to the Cache Manager Command and returns a DBCommand.
        /// </summary>
        /// <returns>
        /// A Data Reader.
        /// </returns>
        protected IDataReader DoExecuteReader()
        {
            mUsageUpdater.UpdateTransactionUsage();

            return mCommand.ExecuteReader();
        }

        /// <summary>
        /// Executes the command associated to the Cache Manager Command and returns an object.
        /// </summary>
        /// <returns>
        /// The result of the execution.
        /// </returns>
        protected object DoExecuteScalar()
        {
            mUsageUpdater.UpdateTransactionUsage();

            return mCommand.ExecuteScalar();
        }

        protected void LogExecuteReaderError(Exception e)
        {
            string msg = string.Format("Error ExecuteReader. SQL [{0}]",
                GetCommandTextForLogging());

            LogExecuteCommandException(msg, e);
        }

        protected void LogExecuteNonQueryError(Exception e)
        {
            string msg = string.Format("Error ExecuteNonQuery. SQL [{0}] RepId:{1}",
                GetCommandTextForLogging(), mCmConn.RepId);

            LogExecuteCommandException(msg, e);
        }

        protected void LogExecuteScalarError(Exception e)
        {
            string msg = string.Format("Error ExecuteScalar. SQL [{0}]",
                GetCommandTextForLogging());

            LogExecuteCommandException(msg, e);
        }

        void LogExecuteCommandException(string msg, Exception e)
        {
            string exceptionText = string.Format(
                "{0} - Exception: {1}", msg, e.Message);

            // The inner message is added to the error line because provider exceptions often put
            // the useful detail there.
            if (e.InnerException != null)
            {
                exceptionText += string.Format(
                    ". Inner exception: {0}", e.InnerException.Message);
            }

            mLog.Error(exceptionText);
            mLog.Debug(e.StackTrace);

            if (e.InnerException != null)
                mLog.DebugFormat("Inner exception {0}", e.InnerException.StackTrace);
        }

        string GetParameterTextForLogging(IDbDataParameter param)
        {
            // Binary values are logged only by their size, so blob contents never appear in the
            // log.
            if (param.DbType != DbType.Binary)
            {
                return string.Format("{0}=[{1}]",
                    param.ParameterName, param.Value);
            }

            return string.Format("{0}=[binary ({1}) bytes]",
                param.ParameterName, param.Size);
        }

        /// <summary>
        /// Rebuilds the chain as plain Exceptions with the same messages and nesting order. Only
        /// messages survive; provider-specific types and stack traces are dropped.
        /// </summary>
        Exception BuildDBException(Exception ex)
        {
            System.Collections.Generic.Stack<Exception> exceptions
                = new System.Collections.Generic.Stack<Exception>();

            // The stack holds outermost first at the bottom. Popping starts from the innermost, so
            // each new exception wraps the one built before it. For example, A(B(C)) becomes
            // Exception(A, Exception(B, Exception(C))).
            while (ex != null)
            {
                exceptions.Push(ex);
                ex = ex.InnerException;
            }

            Exception tmpEx = null;

            // Exception that will inherit all the inner exceptions
            while (exceptions.Count > 0)
            {
                tmpEx = new Exception(exceptions.Pop().Message, tmpEx);
            }

            return tmpEx;
        }

        protected static readonly ILog mLog =
            LogManager.GetLogger("CmCommand");

        protected IDbCommand mCommand;
        EnumCommandType mType;
        bool mDisposed;
        protected DataConnection mDataConn;
        TransactionUsageUpdater mUsageUpdater;
        protected CmConnection mCmConn;
    }
}
