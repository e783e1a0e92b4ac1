/*
 * Base class for database creators. Subclasses create databases and run table-creation scripts,
 * while the base class holds the data connection set by Initialize and supplies fallback checks.
 * ModuleExists treats a module as taken when its root first revision can be found. ResourceReader
 * opens scripts embedded in this assembly as text.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data
{
    public abstract class DatabaseCreator
    {
        internal void Initialize(DataConnection dataConn)
        {
            // Initialize must run before subclasses use mDataConn, which is null until then.
            mDataConn = dataConn;
        }

        protected DataConnection mDataConn;

        public abstract void CreateDb(string databaseName);

        public abstract void ExecuteCreateTablesScript(
            CmConnection conn, string databaseName, string contentResourceName);

        internal abstract bool DatabaseExists(string databaseName);

        internal virtual bool TableExists(CmConnection conn, string dbName, string tableName)
        {
            // Not implemented for legacy
            return false;
        }

        internal virtual bool ModuleExists(SqlDataQuery dataQuery, RepId repId)
        {
            // Not implemented for legacy
            // Try to read System repository and verify it doesn't have exceptions, we assume
            // this module is initialized if it has the System repository created
            // otherwise it is free

            try
            {
                // Looks up the object id of the module's root first revision by its fixed GUID. A
                // result of -1 means nothing was found, so the module is reported as not in use.
                long first = dataQuery.GetObjectIdFromGuid(repId,
                    InternalGuids.RootFirstRev, ObjectType.Revision);

                if (first == -1)
                {
                    mLog.DebugFormat(
                        "Module {0} exists will return false because it is not initialized", 
                        repId.ToString());
                    return false;
                }

                mLog.DebugFormat(
                    "Module {0} exists, so this is not a free module although it is not registered",
                        repId.ToString());
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as the tables not existing, is taken to mean the module does
                // not exist.
                mLog.DebugFormat(
                    "ModuleExists will return false because the query failed, " +
                    "which means the table doesn't exist {0}", ex.Message);
                return false;
            }
        }

        protected static readonly ILog mLog = LogManager.GetLogger("DatabaseCreator");
    }

    internal class ResourceReader
    {
        internal static TextReader GetResourceContent(
            string prefix, string resourceName)
        {
            // The resource is looked up in the assembly that contains ResourceReader, under the
            // name prefix + resourceName. If the name is unknown, GetManifestResourceStream
            // returns null and the StreamReader constructor throws ArgumentNullException. The
            // caller owns the returned reader and has to dispose it.
            Type referenceType = new ResourceReader().GetType();

            System.IO.Stream stream =
                referenceType.Assembly.GetManifestResourceStream(prefix + resourceName);
            StreamReader reader = new StreamReader(stream);
            return reader;
        }
    }
}
