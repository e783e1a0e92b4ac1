/*
 * Azure variant of the SQL Server repository query class that adds nothing; its constructor only
 * forwards its arguments to the base.
 */
using Codice.CM.Data.SqlServer;

namespace Codice.CM.Data.SqlServerAzure
{
    internal class SqlServerAzureDataQueryRep : SqlServerDataQueryRep
    {
        internal SqlServerAzureDataQueryRep(DataConnection dataConn, IDataQuery dataQuery, BulkCopier bulkCopier)
            : base(dataConn, dataQuery, bulkCopier)
        {
        }
    }
}
