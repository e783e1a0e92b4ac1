/*
 * Marks a virtual database, named by its schema, as attached or detached.
 */
namespace Codice.CM.Data.SqlServerAzure
{
    public interface ISqlServerAzureAttachedVirtualDbUpdater
    {
        void SetVirtualDbAsAttached(string schemaName);

        void SetVirtualDbAsDetached(string schemaName);
    }
}
