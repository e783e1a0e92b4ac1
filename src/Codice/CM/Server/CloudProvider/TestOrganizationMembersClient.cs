/*
 * Produces a synthetic member list of numbered users whose passwords are derived from their user
 * names and hashed, without contacting any service.
 */
using Codice.Utils;
using static Codice.CM.Server.CloudProvider.CloudProvider;
using System.Collections.Generic;

namespace Codice.CM.Server.CloudProvider
{
    internal class TestOrganizationMembersClient : IOrganizationMembers
    {
        public TestOrganizationMembersClient(string organization, int numUsers)
        {
            mOrganization = organization;
            mNumUsers = numUsers;
        }

        /// <summary>
        /// The organization argument is ignored: names use the one given to the constructor, and
        /// Groups stays null.
        /// </summary>
        OrganizationMembers IOrganizationMembers.Get(string organization)
        {
            OrganizationMembers result = new OrganizationMembers();
            result.Users = new List<OrganizationMembers.UserInfo>(mNumUsers);

            // Example: organization "acme" with 2 users gives "acme_user_0" and "acme_user_1". A
            // count of zero yields an empty list, and a negative count makes the List constructor
            // throw.
            for (int i = 0; i < mNumUsers; i++)
            {
                string username = mOrganization + "_user_" + i.ToString();
                // Each password is a fixed prefix plus the user name, so it can be rebuilt from
                // the name alone.
                string userpwd = "secureP@ssW14d_" + username;

                string encryptedUserPwd =
                    CryptoServices.GetOneWayCipherPassword(userpwd, false);

                result.Users.Add(new OrganizationMembers.UserInfo
                {
                    Email = username,
                    HashedPassword = encryptedUserPwd
                });
            }

            return result;
        }

        string mOrganization;
        int mNumUsers;
    }
}
