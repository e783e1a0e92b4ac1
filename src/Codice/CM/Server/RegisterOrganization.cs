/*
 * Wraps Organizations.Get(). WithId adds an id and name pair through its IAddOrganization view,
 * and Exists asks its IOrganizationExists view whether a name is registered.
 */
namespace Codice.CM.Server
{
    internal static class RegisterOrganization
    {
        internal static void WithId(uint id, string organizationName)
        {
            IAddOrganization organizations = Organizations.Get();
            organizations.Add(id, organizationName);
        }

        internal static bool Exists(string organizationName)
        {
            IOrganizationExists organizations = Organizations.Get();
            return organizations.Exists(organizationName);
        }
    }
}
