/*
 * Reports whether an organization with the given name exists.
 */
namespace Codice.CM.Server
{
    public interface IOrganizationExists
    {
        bool Exists(string organizationName);
    }
}
