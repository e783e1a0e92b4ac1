/*
 * Reports whether a virtual database exists and returns its admin and regular connection strings
 * and its password, each keyed by organization and schema name.
 */
namespace Codice.CM.Data.SqlServerAzure
{
    public interface ISqlServerAzureConnectionStringProvider
    {
        bool ExistsVirtualDatabase(string organization, string schemaName);

        string GetAdminConnectionStringForCreation(string organization, string schemaName);

        string GetAdminConnectionString(string organization, string schemaName);

        string GetConnectionString(string organization, string schemaName);

        string GetPassword(string organization, string schemaName);
    }
}
