/*
 * Translates between Active Directory security identifiers and member names by running objectSid
 * or name-filter searches through LdapOperations on a shared connection, revived first by
 * EnsureConnectionIsAlive. Looking up a name from a SID never fails outward: any miss or error
 * returns the SID text itself. Looking up a SID from a name returns null when nothing is found or
 * a referral error occurs, rethrows other LDAP errors as LDAP_EXCEPTION, and lets other exceptions
 * pass through.
 */
using System;

using Novell.Directory.Ldap;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.LdapProvider
{
    internal static class SIDResolver
    {
        internal static string GetNameFromSID(string SID, LdapConnection connection,
                                              LdapConnectionSettings connnectionSettings,
                                              LdapSearchConstraints timeoutConstraint,
                                              string displayNameAttribute)
        {
            int startTick = Environment.TickCount;
            string resultSID = "";

            try
            {
                string filter = "(objectSid=" + AttributeResolver.GetSIDFilterFormat(SID) + ")";

                LdapOperations.EnsureConnectionIsAlive(
                    connection, connnectionSettings, timeoutConstraint);

                ILdapSearchResults results = LdapOperations.Search(connnectionSettings.BaseSearch,
                    filter, timeoutConstraint, connection);

                if (results == null)
                    return SID;

                // An empty result set falls back to the SID; when several entries match, only the
                // first is used.
                if (!results.HasMore() || results.Count == 0)
                {
                    return SID;
                }

                LdapEntry result = LdapOperations.GetNextEntry(results);

                if (result == null)
                    return SID;

                resultSID = AttributeResolver.GetActiveDirectoryEntryDisplayName(
                    result, displayNameAttribute);

                mLog.InfoFormat("Name from SID '{0}' ({1}) resolved in {2} ms",
                    SID, resultSID, Environment.TickCount - startTick);

                // A missing display name also falls back to the SID, so a non-null SID always
                // comes back as a non-null string.
                return resultSID == null ? SID : resultSID;
             }
            catch (Exception e)
            {
                // This catch covers every exception, including a failed reconnect, so callers get
                // a string back instead of an error.
                LdapExceptionLogger.LogError(e);
                return SID;
            }
        }

        internal static string GetSIDFromName(string memberName,
                                              LdapConnection connection,
                                              LdapConnectionSettings connnectionSettings,
                                              LdapSearchConstraints timeoutConstraint,
                                              string userDisplayNameAttribute,
                                              string nameFilterOverride)
        {
            int startTick = Environment.TickCount;
            string result = "";

            try
            {
                LdapOperations.EnsureConnectionIsAlive(
                    connection, connnectionSettings, timeoutConstraint);

                ILdapSearchResults search = LdapOperations.Search(connnectionSettings.BaseSearch,
                    NameFilter.BuildMemberNameFilter(
                        AttributeResolver.ScapeFilterToken(memberName),
                        userDisplayNameAttribute, nameFilterOverride),
                    timeoutConstraint, connection);

                // Takes the first entry without the best-match selection that LdapOperations
                // applies. A read error inside GetNextEntry is logged there and looks like no
                // match.
                LdapEntry resultEntry = LdapOperations.GetNextEntry(search);

                if (resultEntry == null)
                {
                    mLog.DebugFormat("SID from name '{0}' couldn't be resolved", memberName);
                    return null;
                }

                result = AttributeResolver.GetEntrySid(resultEntry);

                mLog.DebugFormat("SID from name '{0}' ({1}) resolved in {2} ms",
                    memberName, result, Environment.TickCount - startTick);

                return result;
            }
            catch (LdapReferralException e)
            {
                // A referral is logged and the method falls through to return null, the same as
                // for a name that was not found.
                LdapExceptionLogger.LogError(e);
            }
            catch (LdapException ex)
            {
                // Other LDAP errors become LDAP_EXCEPTION. A CmException from a failed reconnect
                // is not caught here and reaches the caller unchanged.
                LdapExceptionLogger.LogError(ex);
                throw new CmException("LDAP_EXCEPTION", ex.Message);
            }

            return null;
        }
        
        static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }
}
