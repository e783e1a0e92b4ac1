/*
 * Pairs an organization name prefix with a user count, both fixed at construction.
 */
namespace Codice.CM.Server
{
    internal class TestOrganizationUsers
    {
        internal readonly string OrganizationNamePrefix;
        internal readonly int NumUsers;

        internal TestOrganizationUsers(string orgNamePrefix, int users)
        {
            OrganizationNamePrefix = orgNamePrefix;
            NumUsers = users;
        }
    }
}
