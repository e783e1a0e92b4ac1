/*
 * Renames an organization from its current name to a new one.
 */
namespace Codice.CM.Server
{
    public interface IRenameOrganization
    {
        void Rename(string organizationName, string newName);
    }
}
