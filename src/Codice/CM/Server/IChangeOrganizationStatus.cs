/*
 * Tries to move an organization from one status to another, returning false and an error message
 * if the change does not happen.
 */
namespace Codice.CM.Server
{
    public interface IChangeOrganizationStatus
    {
        bool TryChangeStatus(
            string organizationName,
            string fromStatus,
            string toStatus,
            out string errorMessage);
    }
}
