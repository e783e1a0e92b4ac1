/*
 * Builds an organization folder name from its id, e.g. 7 gives "org_7".
 */
namespace Codice.CM.Server.Cloud
{
    internal static class OrganizationFolder
    {
        internal static string Get(uint orgId)
        {
            return "org_" + orgId.ToString();
        }
    }
}
