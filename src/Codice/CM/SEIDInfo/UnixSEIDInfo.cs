/*
 * Implements ISEIDInfo on Unix through Mono.Unix, using numeric user and group IDs as decimal
 * strings. Name and ID lookups scan the lists of local users or groups in order and return the
 * first match. A miss in GetUserNameFromID returns the ID itself, while a miss in
 * GetUserIDFromName or GetGroupIDFromName returns null.
 */
using Mono.Unix;
using System;
using System.Security.Principal;

namespace Codice.CM.SEIDInfo
{
    public class UnixSEIDInfo : ISEIDInfo
    {
        /// <summary>
        /// If reading the real user's entry throws, it falls back to the name the runtime reports
        /// for the process.
        /// </summary>
        public string GetLocalUserName()
        {
            try
            {
                UnixUserInfo userInfo = UnixUserInfo.GetRealUser();
                return userInfo.UserName;
            }
            catch
            {
                return Environment.UserName;
            }
	    }

	    /// <summary>
	    /// Compares against the decimal form of each user ID, so "1000" matches user ID 1000 but
	    /// "01000" does not.
	    /// </summary>
	    public string GetUserNameFromID(string ID)
        {
            UnixUserInfo[] userInfo = UnixUserInfo.GetLocalUsers();
            foreach (UnixUserInfo uui in userInfo)
            {
                if (uui.UserId.ToString() == ID)
                {
                    return uui.UserName;
                }
            }
            return ID;
        }

	    /// <summary>
	    /// Returns the real user ID, not the effective one, as a decimal string.
	    /// </summary>
	    public string GetLocalUserID()
	    {
            return UnixUserInfo.GetRealUserId().ToString();
	    }

        public string GetUserIDFromName(string username)
        {
            UnixUserInfo[] userInfo = UnixUserInfo.GetLocalUsers();
            foreach (UnixUserInfo uui in userInfo)
            {
                if (uui.UserName == username)
                {
                    return uui.UserId.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first group whose name matches exactly gives its ID.
        /// </summary>
        public string GetGroupIDFromName(string groupName)
        {
            UnixGroupInfo[] userInfo = UnixGroupInfo.GetLocalGroups();
            foreach (UnixGroupInfo gui in userInfo)
            {
                if (gui.GroupName == groupName)
                {
                    return gui.GroupId.ToString();
                }
            }
            return null;
        }
    }
}
