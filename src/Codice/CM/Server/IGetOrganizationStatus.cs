/*
 * Returns an organization's status as a string, found by name.
 */
namespace Codice.CM.Server
{
    public interface IGetOrganizationStatus
    {
        string GetStatus(string organizationName);
    }
}
