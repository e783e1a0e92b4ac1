/*
 * Deletes an organization, found by its name.
 */
namespace Codice.CM.Server
{
    public interface IDeleteOrganization
    {
        void Delete(string organizationName);
    }
}
