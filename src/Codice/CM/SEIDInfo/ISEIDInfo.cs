/*
 * Holds an enum of account kinds, an enum for the kind of directory server, and ISEIDInfo, which
 * converts between user names and ids as strings and gives group ids by name.
 */
namespace Codice.CM.SEIDInfo

{
    public enum SID_NAME_USE
    {
        /// <summary>
        /// Values start at 1, so the members run from 1 to 9, and 0, which is
        /// default(SID_NAME_USE), has no name.
        /// </summary>
        SidTypeUser = 1,
        SidTypeGroup,
        SidTypeDomain,
        SidTypeAlias,
        SidTypeWellKnownGroup,
        SidTypeDeletedAccount,
        SidTypeInvalid,
        SidTypeUnknown,
        SidTypeComputer
    }

    public enum TypeOfLDAPServer
    {
        ActiveDirectory = 0,
        LDAP
    }

    public interface ISEIDInfo
    {
        string GetLocalUserName();
        string GetUserNameFromID(string userID);

        string GetLocalUserID();
        string GetUserIDFromName(string name);
        string GetGroupIDFromName(string name);
    }
}
