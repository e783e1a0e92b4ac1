/*
 * Implements ISEIDInfo on Windows, using string SIDs as IDs. Lookups go through NetWorkAPI: first
 * against the cached domain controller, then, if that fails and a controller exists, once more
 * against the local machine by passing a null server. Groups are resolved the same way as users.
 */
using System;
using System.Security.Principal;

using Codice.CM.Common;
using System.Security.Claims;

namespace Codice.CM.SEIDInfo
{
    public class WinSEIDInfo : ISEIDInfo
    {
        public string GetLocalUserName()
        {
            char[] domainSeparator = "\\".ToCharArray();
            string completeName = WindowsIdentity.GetCurrent().Name.ToString();
            string[] tokens = completeName.Split(domainSeparator);

            if (completeName.IndexOfAny(domainSeparator) == -1)
                return completeName;

            return tokens[1];
        }

        /// <summary>
        /// GetNameFromSID returns its input when it fails, so a result equal to userID triggers the
        /// local retry. The retry is skipped when there is no controller, because the first call
        /// already used a null server.
        /// </summary>
        public string GetUserNameFromID(string userID)
        {
            string domainController = NetWorkAPI.Get().DomainController;

            string result = NetWorkAPI.GetNameFromSID(userID, NetWorkAPI.Get().DomainController);

            if (domainController != null &&
                string.Equals(result, userID))
            {
                result = NetWorkAPI.GetNameFromSID(userID, null);
            }

            return result;
        }

	    /// <summary>
	    /// Returns the SID of the current process's Windows identity in its "S-1-..." string form.
	    /// </summary>
	    public string GetLocalUserID()
	    {
		    return WindowsIdentity.GetCurrent().User.ToString();
	    }
	
	    /// <summary>
	    /// A null result means the lookup failed. The local retry runs only when a controller was
	    /// used on the first attempt.
	    /// </summary>
	    public string GetUserIDFromName(string name)
        {
            string domainController = NetWorkAPI.Get().DomainController;

            string result = NetWorkAPI.GetSIDFromName(name, domainController);

            if (result == null && domainController != null)
            {
                result = NetWorkAPI.GetSIDFromName(name, null);
            }

            return result;
        }

        /// <summary>
        /// LookupAccountName resolves user and group names alike, so groups reuse the user lookup.
        /// </summary>
        public string GetGroupIDFromName(string name)
        {
            return GetUserIDFromName(name);
        }
    }
}
