/*
 * Implements seid activation for Azure, where users carry no active or inactive state. Every user
 * counts as active, no user as inactive, and the inactive count and list are empty. Activating,
 * deactivating, or counting or listing active users throws NotSupportedException. Refresh,
 * initialization and the add methods do nothing.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Data.Security
{
    internal class AzureSeidActivator : ISqlSeidActivator
    {
        public void ActivateUser(SEID seid)
        {
            throw new NotSupportedException(
                "A user cannot be activated on Azure server.");
        }

        public void DeactivateUser(SEID seid)
        {
            throw new NotSupportedException(
                "A user cannot be deactivated on Azure server.");
        }

        /// <summary>
        /// True for any SEID, including null, since the argument is not read.
        /// </summary>
        public bool IsActiveUser(SEID user)
        {
            return true;
        }

        public bool IsInactiveUser(SEID user)
        {
            return false;
        }

        public int GetNumActiveUsers()
        {
            throw new NotSupportedException(
                "The active users number is not available on Azure sever.");
        }

        /// <summary>
        /// 0, in line with IsInactiveUser always returning false.
        /// </summary>
        public int GetNumInactiveUsers()
        {
            return 0;
        }

        public SEID[] GetAllInactiveUsers()
        {
            return new SEID[0];
        }

        public SEID[] GetAllActiveUsers()
        {
            throw new NotSupportedException(
                "The active users list is not available on Azure server.");
        }

        public void Refresh()
        {
        }

        public void InitializeFromAllRepositories()
        {
        }

        public void AddNewActiveUser(SEID seid)
        {
        }

        public void AddNewInactiveUser(SEID seid)
        {
        }

        public void AddUsersFromReconnectedRepo(RepId repId)
        {
        }
    }
}
