/*
 * Adds a call to close the database connection to the SEID resolver.
 */
namespace Codice.CM.Server.Cloud
{
    public interface ICloudSeidResolver : ISeidResolver
    {
        void CloseDatabaseConnection();
    }
}
