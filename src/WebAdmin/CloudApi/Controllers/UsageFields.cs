/*
 * Selects which parts of usage to compute, either as flags or by name.
 */
using System;

namespace WebAdmin.CloudApi.Controllers
{
    public static class UsageFields
    {
        [Flags]
        public enum Values
        {
            None = 0,
            UsersInfo = 1,
            OrganizationInfo = 2,
            /// <summary>
            /// All is 3, which is UsersInfo | OrganizationInfo.
            /// </summary>
            All = 3
        }

        internal const string USERS_INFO = "usersinfo";
        internal const string ORGANIZATION_INFO = "organizationinfo";
    }
}
