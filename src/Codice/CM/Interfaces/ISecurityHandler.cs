/*
 * Handles access control: permissions for an SEID on an object are set or removed, and an ACL is
 * calculated. It also manages inheritance and the owner, checks permissions, and finds users and
 * groups by pattern or name. Users can be activated or deactivated, names and SEIDs are converted
 * both ways, and secured paths are managed per repository, filtered by path, tag and branch ids.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace Codice.CM.Interfaces
{
    public interface ISecurityHandler
    {
        /// <summary>
        /// Four Permissions values are set at once: granted and denied, plus override granted and
        /// override denied.
        /// </summary>
        void SetPermissions(
            ObjectInfo obj, SEID seid,
            Permissions granted, Permissions denied,
            Permissions overrideGranted, Permissions overrideDenied);

        void RemovePermissions(
            ObjectInfo obj, SEID seid);

        /// <summary>
        /// Results come back through three out parameters instead of a return value: the AclInfo,
        /// the calculated entries and an owner flag.
        /// </summary>
        void CalculateAcl(
            ObjectInfo obj,
            out AclInfo aclInfo, out AclEntry[] calculatedPermissions,
            out bool bIsOwner);

        /// <summary>
        /// RemoveInheritance takes bCopy, AddInheritance names the parent ACL owner object and
        /// takes bClearPermissions, and ReplaceInheritance takes a source and a destination object.
        /// </summary>
        void RemoveInheritance(ObjectInfo obj, bool bCopy);
        void AddInheritance(ObjectInfo obj, ObjectInfo parentAclOwnerObj, bool bClearPermissions);
        void ReplaceInheritance(ObjectInfo obj, ObjectInfo srcObj, ObjectInfo dstObj);

        long SetOwner(ObjectInfo obj, SEID owner);

        SEID GetOwner(ObjectInfo obj);

        /// <summary>
        /// When the argument's static type is ObjectInfo, C# overload resolution picks the
        /// ObjectInfo overload below; any other type binds to this object overload.
        /// </summary>
        bool CheckPermission(
            object obj, SEID seid, Permissions permissions);

        bool CheckPermission(
            ObjectInfo obj, SEID seid, Permissions permissions);

        SecurityMember[] GetSecurityMembers(string pattern);
        SecurityMember[] GetUsers(string pattern);
        SecurityMember[] GetGroups(string pattern);

        SecurityMember GetSecurityMemberFromName(string name);

        SEID[] GetActiveUsers();
        SEID[] GetInactiveUsers();

        int GetMaxUserNumber();

        void ActivateUser(SEID seid);
        bool IsAdministrator(SEID seid);

        void DeactivateUser(SEID seid);

        void ChangeUserPassword(string oldPassword, string newPassword);

        SEID GetSEID(string user, string password);

        string GetNameFromSEID(SEID seid);

        /// <summary>
        /// bIsGroup tells the lookup whether the name is a group or a user.
        /// </summary>
        SEID GetSEIDFromName(string name, bool bIsGroup);

        /// <summary>
        /// A secured path is later addressed by a long secPathId, and UpdateSecuredPath takes only
        /// that id and new branch ids.
        /// </summary>
        SecuredPathInfo CreateSecuredPath(RepId repId,
            string path, string tag, LongArray brIds);

        SecuredPathInfo UpdateSecuredPath(RepId repId,
            long secPathId, LongArray brIds);

        IList<SecuredPathInfo> GetSecuredPaths(RepId repId,
            string path, string tag, LongArray brIds);
        
        SecuredPathInfo GetSecuredPath(RepId repId, long secPathId);
        
        void DeleteSecuredPath(RepId repId, long secPathId);
       
        IList<SecuredPathInfo> GetAllSecuredPaths(RepId repId);
    }
}
