/*
 * Checks an organization by name and returns nothing to the caller.
 */
namespace Codice.CM.Server
{
    public interface IOrganizationChecker
    {
        void CheckOrganization(string organization);
    }
}
