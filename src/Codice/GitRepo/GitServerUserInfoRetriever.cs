/*
 * Holds a fixed current user and passes name, SEID and administrator lookups straight to the given
 * security handler, adding no caching or checks of its own.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.GitRepo
{
    internal class GitServerUserInfoRetriever
    {
        internal GitServerUserInfoRetriever(SEID currentUser, ISecurityHandler securityHandler)
        {
            mCurrentUser = currentUser;
            mSecurityHandler = securityHandler;
        }

        public SEID GetCurrentUser()
        {
            return mCurrentUser;
        }

        public string GetNameFromSEID(SEID seid)
        {
            return mSecurityHandler.GetNameFromSEID(seid);
        }

        public SEID GetSEIDFromName(string name, bool bGroup)
        {
            return mSecurityHandler.GetSEIDFromName(name, bGroup);
        }

        public bool IsUserAdministrator(SEID seid)
        {
            return mSecurityHandler.IsAdministrator(seid);
        }

        ISecurityHandler mSecurityHandler;
        SEID mCurrentUser;
    }
}
