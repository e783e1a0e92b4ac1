using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

namespace SecurityManager
{
   internal class Owner
   {
       readonly User mUser;
       readonly Dictionary<Type, ISOTLocator> mSotLocators;
        internal Owner(
            User user,
            Dictionary<Type, ISOTLocator> locators)
        {
            mUser = user;
            mSotLocators = locators;
        }

        /// <summary>
        /// The new owner must be a known SEID before anything is stored. The cache is cleared
        /// afterwards so permission checks see the change.
        /// </summary>
        internal long SetOwner(SOT sot, SEID owner)
        {
            mUser.CheckIsKnownSeid(owner);

            long numChanged = AclStore.Get().SetObjectOwner(sot, owner);
            AclStore.Get().Clear(sot);

            return numChanged;
        }

        /// <summary>
        /// Returns null when no locator is registered for the SOT's concrete type. Lookup is by
        /// exact type, so subclasses need entries of their own.
        /// </summary>
        internal SEID GetOwner(SOT sot)
        {
            if (sot is SOTRepositoryServer)
                return DataQueryFactory.GetOwnerQuery().GetRepositoryServerOwner();

            Type sotType = sot.GetType();

            ISOTLocator locator = null;

            if (mSotLocators.ContainsKey(sotType))
            {
                // Each non-local repository has a string identification that is included in every SOT
                // We call that the RepositoryLocator
                // We return null if there is not repositorylocator which should never happen
                locator = mSotLocators[sotType];
            }

            if (locator == null)
                return null;

            // Owner information is always stored in local repositories
            // so we dispatch the check to the repository locator which has the means to check if it is a
            // local repository or a remote one
            return locator.GetOwnerFromSOT(sot);
        }
    }
}
