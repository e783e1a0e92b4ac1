/*
 * Decides and builds the database connection string for a storage change. SQL Server, PostgreSQL
 * and MySQL need either a full string typed by the user, or a server, user and password. The other
 * backends use a fixed template with a slot for the data file. GetConnectionString picks the fixed
 * template, the typed string or one built from the fields.
 */
using System;

using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers.Storage
{
    public static class BackendConnectionString
    {
        /// <summary>
        /// True for backends that use a fixed template. For server backends, a non-empty connection
        /// string is enough; otherwise server, user and password must all be non-empty.
        /// </summary>
        public static bool HasValidConnectionString(
            ChangeStorageViewModel model)
        {
            if (!NeedsUserDefinedConnectionString(model.TargetBackend))
                return true;

            if (!string.IsNullOrEmpty(model.ConnectionString))
                return true;

            return
                !string.IsNullOrEmpty(model.Server) &&
                !string.IsNullOrEmpty(model.User) &&
                !string.IsNullOrEmpty(model.Password);
        }

        /// <summary>
        /// A typed connection string takes precedence over the server, user and password fields.
        /// </summary>
        public static string GetConnectionString(ChangeStorageViewModel model)
        {
            if (!NeedsUserDefinedConnectionString(model.TargetBackend))
                return GetDefaultConnectionString(model.TargetBackend);

            if (string.IsNullOrEmpty(model.ConnectionString))
                return BuildUserDefinedConnectionString(model);

            return model.ConnectionString;
        }

        /// <summary>
        /// Returns null for backends that take no user data. The doubled braces survive formatting
        /// as {0}, leaving a slot for the database name. For example, SQL Server with server db1,
        /// user u and password p gives "Server=db1;User Id=u;Pwd=p;DATABASE={0};".
        /// </summary>
        public static string BuildUserDefinedConnectionString(
            ChangeStorageViewModel model)
        {
            if (!NeedsUserDefinedConnectionString(model.TargetBackend))
                return null;

            return
                string.Format(
                    GetDefaultConnectionString(model.TargetBackend),
                    model.Server,
                    model.User,
                    model.Password);
        }

        private static bool NeedsUserDefinedConnectionString(Backend backend)
        {
            switch (backend)
            {
                case Backend.SQLServer:
                case Backend.PostgreSQL:
                case Backend.MySQL:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The file-based templates keep {0} for a data file path. Any backend not listed gets an
        /// empty string.
        /// </summary>
        private static string GetDefaultConnectionString(Backend backend)
        {
            switch (backend)
            {
                case Backend.SQLite:
                    return "Data Source={0};Synchronous=FULL;Journal Mode=WAL;Pooling=true;";
                case Backend.Firebird:
                    return "ServerType=1;User=SYSDBA;Password=masterkey;Database={0};Pooling=true;connection lifetime=60;Charset=UNICODE_FSS;";
                case Backend.SQLServerCE:
                    return "DataSource={0};Persist Security Info=False;Max Database Size=4090;Max Buffer Size = 4096;Password=;";
                case Backend.SQLServer:
                    return "Server={0};User Id={1};Pwd={2};DATABASE={{0}};";
                case Backend.PostgreSQL:
                    return "Server={0}; Port=5432;User Id ={1};Password={2};Database={{0}};Pooling=false;";
                case Backend.MySQL:
                    return "Server={0};User Id={1};Password={2};Database={{0}};Pooling=true";
            }

            return string.Empty;
        }
    }
}
