/*
 * Implements the security handler interface by turning each call into a request to a server. Each
 * supported method fills a request message from its arguments and creates the matching empty
 * response message. It passes both, with the server and a method identifier, to the shared
 * invoker, then returns fields read from that response. Methods with nothing to return pass a
 * VoidMessage as the response, and calls with no inputs send one as the request. Both permission
 * checks throw instead of calling out.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class SecurityHandlerProxy : ISecurityHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Both arguments are stored as given and reused for every call. The invoker is also
        /// exposed through IPlasticProtocolProxy.
        /// </summary>
        public SecurityHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Sends all four permission sets for one object and identity in a single request: granted,
        /// denied and their override versions. The reply carries no data.
        /// </summary>
        void ISecurityHandler.SetPermissions(
            ObjectInfo obj,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied)
        {
            SetPermissionsMessage request = new SetPermissionsMessage();
            request.ObjInfo = obj;
            request.SEID = seid;
            request.PermissionsGranted = granted;
            request.PermissionsDenied = denied;
            request.PermissionsOverrideGranted = overrideGranted;
            request.PermissionsOverrideDenied = overrideDenied;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SetPermissions, request, response);
        }

        /// <summary>
        /// Only the object and the identity travel, and nothing comes back.
        /// </summary>
        void ISecurityHandler.RemovePermissions(ObjectInfo obj, SEID seid)
        {
            RemovePermissionsMessage request = new RemovePermissionsMessage();
            request.ObjInfo = obj;
            request.SEID = seid;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RemovePermissions, request, response);
        }

        /// <summary>
        /// One round trip fills all three out parameters from the same response message, so the
        /// ACL, the computed entries and the owner flag describe one server answer.
        /// </summary>
        void ISecurityHandler.CalculateAcl(
            ObjectInfo obj,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner)
        {
            CalculateAclMessage request = new CalculateAclMessage();
            request.ObjInfo = obj;

            CalculateAclResponseMessage response = new CalculateAclResponseMessage();

            // The out values are read only after Invoke returns, from the response object it was
            // handed.
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CalculateAcl, request, response);

            aclInfo = response.AclInfo;
            calculatedPermissions = response.CalculatedPermissions;
            bIsOwner = response.IsOwner;
        }

        /// <summary>
        /// Sends the object with the copy flag unchanged and gets an empty reply, as do the other
        /// two inheritance calls below.
        /// </summary>
        void ISecurityHandler.RemoveInheritance(ObjectInfo obj, bool bCopy)
        {
            RemoveInheritanceMessage request = new RemoveInheritanceMessage();
            request.ObjInfo = obj;
            request.Copy = bCopy;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RemoveInheritance, request, response);
        }

        void ISecurityHandler.AddInheritance(
            ObjectInfo obj, ObjectInfo parentAclOwnerObj, bool bClearPermissions)
        {
            AddInheritanceMessage request = new AddInheritanceMessage();
            request.ObjInfo = obj;
            request.ParentAclOwnerObj = parentAclOwnerObj;
            request.ClearPermissions = bClearPermissions;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.AddInheritance, request, response);
        }

        /// <summary>
        /// Three objects travel in one request: the target and a source and destination pair.
        /// </summary>
        void ISecurityHandler.ReplaceInheritance(ObjectInfo obj, ObjectInfo srcObj, ObjectInfo dstObj)
        {
            ReplaceInheritanceMessage request = new ReplaceInheritanceMessage();
            request.ObjInfo = obj;
            request.SrcObjInfo = srcObj;
            request.DstObjInfo = dstObj;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ReplaceInheritance, request, response);
        }

        /// <summary>
        /// Returns the 64-bit value from the response as is, without looking at it.
        /// </summary>
        long ISecurityHandler.SetOwner(ObjectInfo obj, SEID owner)
        {
            SetOwnerMessage request = new SetOwnerMessage();
            request.ObjInfo = obj;
            request.Owner = owner;

            Int64ResponseMessage response = new Int64ResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SetOwner, request, response);

            return response.Response;
        }

        SEID ISecurityHandler.GetOwner(ObjectInfo obj)
        {
            GetOwnerMessage request = new GetOwnerMessage();
            request.ObjInfo = obj;

            SEIDMessage response = new SEIDMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetOwner, request, response);

            return response.SEID;
        }
        /// <summary>
        /// Both CheckPermission overloads throw NotSupportedException, so permission checks cannot
        /// go through this proxy.
        /// </summary>
        bool ISecurityHandler.CheckPermission(object obj, SEID seid, Permissions permissions)
        {
            throw new NotSupportedException();
        }

        bool ISecurityHandler.CheckPermission(ObjectInfo obj, SEID seid, Permissions permissions)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// GetSecurityMembers, GetUsers and GetGroups send the same request and response types with
        /// the pattern unchanged. Only the method identifier passed to Invoke differs between them.
        /// </summary>
        SecurityMember[] ISecurityHandler.GetSecurityMembers(string pattern)
        {
            GetSecurityMembersFromPattern request = new GetSecurityMembersFromPattern();
            request.Pattern = pattern;

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSecurityMembers, request, response);

            return response.SecMemberArray;
        }

        SecurityMember[] ISecurityHandler.GetUsers(string pattern)
        {
            GetSecurityMembersFromPattern request = new GetSecurityMembersFromPattern();
            request.Pattern = pattern;

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetUsers, request, response);

            return response.SecMemberArray;
        }

        SecurityMember[] ISecurityHandler.GetGroups(string pattern)
        {
            GetSecurityMembersFromPattern request = new GetSecurityMembersFromPattern();
            request.Pattern = pattern;

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetGroups, request, response);

            return response.SecMemberArray;
        }

        SecurityMember ISecurityHandler.GetSecurityMemberFromName(string name)
        {
            GetSecurityMemberFromNameMessage request = new GetSecurityMemberFromNameMessage();
            request.Name = name;

            SecurityMemberResponseMessage response = new SecurityMemberResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSecurityMemberFromName, request, response);

            return response.SecurityMember;
        }

        /// <summary>
        /// Active and inactive user queries take no input, so an empty VoidMessage is sent as the
        /// request and the identities come from the response array.
        /// </summary>
        SEID[] ISecurityHandler.GetActiveUsers()
        {
            VoidMessage request = new VoidMessage();
            SEIDArrayResponseMessage response = new SEIDArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetActiveUsers, request, response);

            return response.SEIDArray;
        }

        SEID[] ISecurityHandler.GetInactiveUsers()
        {
            VoidMessage request = new VoidMessage();
            SEIDArrayResponseMessage response = new SEIDArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetInactiveUsers, request, response);

            return response.SEIDArray;
        }

        /// <summary>
        /// The count is read from the 32-bit field of the response.
        /// </summary>
        int ISecurityHandler.GetMaxUserNumber()
        {
            VoidMessage request = new VoidMessage();
            Int32Message response = new Int32Message();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetMaxUsersNumber, request, response);

            return response.Int32;
        }

        /// <summary>
        /// ActivateUser and DeactivateUser send the same SEIDMessage and differ only in method
        /// identifier. IsAdministrator reuses it too, but reads back a boolean.
        /// </summary>
        void ISecurityHandler.ActivateUser(SEID seid)
        {
            SEIDMessage request = new SEIDMessage();
            request.SEID = seid;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ActivateUser, request, response);
        }

        bool ISecurityHandler.IsAdministrator(SEID seid)
        {
            SEIDMessage request = new SEIDMessage();
            request.SEID = seid;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.IsAdministrator, request, response);

            return response.Response;
        }

        void ISecurityHandler.DeactivateUser(SEID seid)
        {
            SEIDMessage request = new SEIDMessage();
            request.SEID = seid;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeactivateUser, request, response);
        }

        /// <summary>
        /// Only the old and new passwords are sent; the request names no user.
        /// </summary>
        void ISecurityHandler.ChangeUserPassword(string oldPassword, string newPassword)
        {
            ChangeUserPasswordMessage request = new ChangeUserPasswordMessage();
            request.OldPassword = oldPassword;
            request.NewPassword = newPassword;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ChangeUserPassword, request, response);
        }

        /// <summary>
        /// Sends the user name and password together and returns the identity taken from the reply.
        /// </summary>
        SEID ISecurityHandler.GetSEID(string user, string password)
        {
            GetSEIDMessage request = new GetSEIDMessage();
            request.User = user;
            request.Password = password;

            SEIDMessage response = new SEIDMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSeid, request, response);

            return response.SEID;
        }

        string ISecurityHandler.GetNameFromSEID(SEID seid)
        {
            SEIDMessage request = new SEIDMessage();
            request.SEID = seid;

            StringMessage response = new StringMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetNameFromSeid, request, response);

            return response.Str;
        }

        /// <summary>
        /// The group flag travels with the name in the same request.
        /// </summary>
        SEID ISecurityHandler.GetSEIDFromName(string name, bool bIsGroup)
        {
            GetSEIDFromNameMessage request = new GetSEIDFromNameMessage();
            request.Name = name;
            request.IsGroup = bIsGroup;

            SEIDMessage response = new SEIDMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSeidFromName, request, response);

            return response.SEID;
        }

        /// <summary>
        /// Create, update and single get all return the SecuredPathInfo from the same response
        /// type. Creation sends path, tag and branch ids, while update names an existing entry by
        /// its id.
        /// </summary>
        SecuredPathInfo ISecurityHandler.CreateSecuredPath(
            RepId repId,
            string path,
            string tag,
            LongArray brIds)
        {
            CreateSecuredPathMessage request = new CreateSecuredPathMessage();
            request.RepId = repId;
            request.Path = path;
            request.Tag = tag;
            request.BrIds = brIds;

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateSecuredPath, request, response);

            return response.SecuredPathInfo;
        }

        SecuredPathInfo ISecurityHandler.UpdateSecuredPath(
            RepId repId,
            long secPathId,
            LongArray brIds)
        {
            UpdateSecuredPathMessage request = new UpdateSecuredPathMessage();
            request.RepId = repId;
            request.SecuredPathId = secPathId;
            request.BrIds = brIds;

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateSecuredPath, request, response);

            return response.SecuredPathInfo;
        }

        /// <summary>
        /// Listing by path, tag and branch ids, and listing everything for a repository, both
        /// return the response's list as it arrives.
        /// </summary>
        System.Collections.Generic.IList<SecuredPathInfo> ISecurityHandler.GetSecuredPaths(
            RepId repId,
            string path,
            string tag,
            LongArray brIds)
        {
            GetSecuredPathsMessage request = new GetSecuredPathsMessage();
            request.RepId = repId;
            request.Path = path;
            request.Tag = tag;
            request.BrIds = brIds;

            SecuredPathInfoListResponseMessage response = new SecuredPathInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSecuredPaths, request, response);

            return response.SecPathInfoList;
        }

        SecuredPathInfo ISecurityHandler.GetSecuredPath(RepId repId, long secPathId)
        {
            GetSecuredPathMessage request = new GetSecuredPathMessage();
            request.RepId = repId;
            request.SecuredPathId = secPathId;

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSecuredPath, request, response);

            return response.SecuredPathInfo;
        }

        /// <summary>
        /// Deletion names the entry by repository and id only and gets no reply data.
        /// </summary>
        void ISecurityHandler.DeleteSecuredPath(RepId repId, long secPathId)
        {
            DeleteSecuredPathMessage request = new DeleteSecuredPathMessage();
            request.RepId = repId;
            request.SecuredPathId = secPathId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteSecuredPath, request, response);
        }

        System.Collections.Generic.IList<SecuredPathInfo> ISecurityHandler.GetAllSecuredPaths(
            RepId repId)
        {
            GetAllSecuredPathsMessage request = new GetAllSecuredPathsMessage();
            request.RepId = repId;

            SecuredPathInfoListResponseMessage response = new SecuredPathInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetAllSecuredPaths, request, response);

            return response.SecPathInfoList;
        }

        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Set once in the constructor, so every call targets this server through this invoker.
        /// </summary>
        private PlasticServer mServer;
        private IInvokeMethod mInvokeMethod;
    }
}
