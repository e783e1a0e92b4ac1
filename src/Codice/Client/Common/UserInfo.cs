/*
 * Process-wide holder of the current user's SEID and a security handler. Initialize sets it and
 * Get reads it, returning null until Initialize has run. It translates between SEIDs and names in
 * both directions and caches each answer from the security handler. The everybody and owner
 * constants are answered from fixed values and never stored.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.Common
{
    public class UserInfo
    {
        public static void Initialize(SEID currentUser, ISecurityHandler securityHandler)
        {
            // Replaces any earlier instance, discarding its caches.
            mInstance = new UserInfo(currentUser, securityHandler);
        }

        public SEID GetCurrentSEID()
        {
            return mCurrentUser;
        }

        public string GetNameFromSeidOnDefaultServer(SEID seid)
        {
            if (seid == null)
                return string.Empty;

            string name;
            if (mSEIDNameCache.TryGetValue(seid, out name))
                return name;

            if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                return SEIDConsts.EVERYBODY_SEID_SHORT_NAME;

            if (seid.Equals(SEIDConsts.OWNER_SEID))
                return SEIDConsts.OWNER_SEID_NAME;

            name = mSecurityHandler.GetNameFromSEID(seid);

            // When the server returns no name, the raw SEID data becomes the display name and is
            // cached.
            if (string.IsNullOrEmpty(name))
                name = seid.Data;

            mSEIDNameCache[seid] = name;

            return name;
        }

        public SEID GetSeidFromNameOnDefaultServer(string name, bool bIsGroup)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            SEID seid;
            if (mNameSEIDCache.TryGetValue(name, out seid))
                return seid;

            if (name.Equals(SEIDConsts.EVERYBODY_SEID_SHORT_NAME))
                return SEIDConsts.EVERYBODY_SEID;

            if (name.Equals(SEIDConsts.OWNER_SEID_NAME))
                return SEIDConsts.OWNER_SEID;

            seid = mSecurityHandler.GetSEIDFromName(name, bIsGroup);

            // A null result is cached too, so an unknown name is asked of the handler only once. A
            // SEID that is found also fills the reverse cache.
            mNameSEIDCache[name] = seid;

            if (seid != null)
                mSEIDNameCache[seid] = name;

            return seid;
        }

        public static UserInfo Get()
        {
            return mInstance;
        }

        UserInfo(SEID currentUser, ISecurityHandler securityHandler)
        {
            mCurrentUser = currentUser;
            mSecurityHandler = securityHandler;
        }

        ISecurityHandler mSecurityHandler;
        SEID mCurrentUser;

        static UserInfo mInstance;

        Dictionary<string, SEID> mNameSEIDCache = new Dictionary<string, SEID>();
        Dictionary<SEID, string> mSEIDNameCache = new Dictionary<SEID, string>();
    }
}
