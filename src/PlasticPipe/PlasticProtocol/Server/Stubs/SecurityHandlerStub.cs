/*
 * Routes security-related protocol requests to an ISecurityHandler. A registry first asks Handles
 * whether a method falls in the range set by the constructor, then calls ProcessMessage, which
 * switches on the method and runs one private routine. Each routine follows the same order: build
 * the request message, deserialize it from the reader, call finished.Notify, pass the decoded
 * fields to the matching handler method, and wrap the result as the reply, or return a VoidMessage
 * when there is no result. The handler and the method range are the only state, and both are set
 * once in the constructor.
 */
using System;

using PlasticPipe.PlasticProtocol.Messages;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
   /// <summary>
   /// Holds nothing between requests; each request is decoded into new local message objects, and
   /// each reply is built fresh.
   /// </summary>
   internal class SecurityHandlerStub : IStub
    {
        /// <summary>
        /// The handler is stored as given, with no null check, and every dispatch routine below
        /// uses it.
        /// </summary>
        internal SecurityHandlerStub(Codice.CM.Interfaces.ISecurityHandler handler)
        {
            mSecurityHandler = handler;

            // The bounds are the first and last cases of the ProcessMessage switch. Handles looks
            // only at this range, not at the switch, so these bounds must stay in step with those
            // cases for the registry to route the methods here.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.SetPermissions;
            mMethodRange.End = PlasticMethods.GetAllSecuredPaths;
        }

        /// <summary>
        /// Answers from mMethodRange alone. If the range accepts a method that has no case in the
        /// switch, that method still reaches ProcessMessage and gets null back.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Called after Handles has accepted the method, with the reader at the start of the
        /// request body. Each routine notifies finished once it has read that body.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Every case passes the same reader and finished object along and returns the
            // routine's reply directly, so no case falls through to another.
            switch (method)
            {
                case PlasticMethods.SetPermissions:
                    return SetPermissions(reader, finished);
                case PlasticMethods.RemovePermissions:
                    return RemovePermissions(reader, finished);
                case PlasticMethods.CalculateAcl:
                    return CalculateAcl(reader, finished);
                case PlasticMethods.RemoveInheritance:
                    return RemoveInheritance(reader, finished);
                case PlasticMethods.AddInheritance:
                    return AddInheritance(reader, finished);
                case PlasticMethods.ReplaceInheritance:
                    return ReplaceInheritance(reader, finished);
                case PlasticMethods.SetOwner:
                    return SetOwner(reader, finished);
                case PlasticMethods.GetOwner:
                    return GetOwner(reader, finished);
                case PlasticMethods.GetSecurityMembers:
                    return GetSecurityMembers(reader, finished);
                case PlasticMethods.GetUsers:
                    return GetUsers(reader, finished);
                case PlasticMethods.GetGroups:
                    return GetGroups(reader, finished);
                case PlasticMethods.GetSecurityMemberFromName:
                    return GetSecurityMemberFromName(reader, finished);
                case PlasticMethods.GetActiveUsers:
                    return GetActiveUsers(reader, finished);
                case PlasticMethods.GetInactiveUsers:
                    return GetInactiveUsers(reader, finished);
                case PlasticMethods.GetMaxUsersNumber:
                    return GetMaxUsersNumber(reader, finished);
                case PlasticMethods.ActivateUser:
                    return ActivateUser(reader, finished);
                case PlasticMethods.IsAdministrator:
                    return IsAdministrator(reader, finished);
                case PlasticMethods.DeactivateUser:
                    return DeactivateUser(reader, finished);
                case PlasticMethods.ChangeUserPassword:
                    return ChangeUserPassword(reader, finished);
                case PlasticMethods.GetSeid:
                    return GetSEID(reader, finished);
                case PlasticMethods.GetNameFromSeid:
                    return GetNameFromSEID(reader, finished);
                case PlasticMethods.GetSeidFromName:
                    return GetSEIDFromName(reader, finished);
                case PlasticMethods.CreateSecuredPath:
                    return CreateSecuredPath(reader, finished);
                case PlasticMethods.UpdateSecuredPath:
                    return UpdateSecuredPath(reader, finished);
                case PlasticMethods.GetSecuredPaths:
                    return GetSecuredPaths(reader, finished);
                case PlasticMethods.GetSecuredPath:
                    return GetSecuredPath(reader, finished);
                case PlasticMethods.DeleteSecuredPath:
                    return DeleteSecuredPath(reader, finished);
                case PlasticMethods.GetAllSecuredPaths:
                    return GetAllSecuredPaths(reader, finished);
            }

            // Reached only for a method with no case above. On this path nothing is read from the
            // reader and finished is never notified.
            return null;
        }

        /// <summary>
        /// Passes the object info, the SEID and four permission sets (granted, denied and their
        /// override counterparts) to the handler unchanged, in the same argument order.
        /// </summary>
        INetworkMessage SetPermissions(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SetPermissionsMessage msg = new SetPermissionsMessage();
            msg.Deserialize(reader);

            // Notify runs after Deserialize and before the handler call, so whatever waits on it
            // learns the request is fully read before the security work starts. If Deserialize
            // throws, Notify is never reached.
            finished.Notify();

            mSecurityHandler.SetPermissions(
                msg.ObjInfo,
                msg.SEID,
                msg.PermissionsGranted,
                msg.PermissionsDenied,
                msg.PermissionsOverrideGranted,
                msg.PermissionsOverrideDenied);

            // The VoidMessage carries no data. It only acknowledges that the handler call
            // returned; if the handler throws, the exception propagates and no reply is built
            // here.
            return new VoidMessage();
        }

        /// <summary>
        /// Removes the entry for one SEID on one object; like SetPermissions, it replies with only
        /// an acknowledgement.
        /// </summary>
        INetworkMessage RemovePermissions(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            RemovePermissionsMessage msg = new RemovePermissionsMessage();
            msg.Deserialize(reader);

            finished.Notify();

            mSecurityHandler.RemovePermissions(msg.ObjInfo, msg.SEID);
            return new VoidMessage();
        }

        /// <summary>
        /// The only routine whose reply has more than one field; all three are filled by the
        /// handler.
        /// </summary>
        INetworkMessage CalculateAcl(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            CalculateAclMessage msg = new CalculateAclMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The response is created before the handler call because its three fields receive the
            // results directly as out arguments, with no intermediate locals.
            CalculateAclResponseMessage response = new CalculateAclResponseMessage();
            mSecurityHandler.CalculateAcl(
                msg.ObjInfo,
                out response.AclInfo,
                out response.CalculatedPermissions,
                out response.IsOwner);

            return response;
        }

        INetworkMessage RemoveInheritance(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            RemoveInheritanceMessage msg = new RemoveInheritanceMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // msg.Copy is passed straight through; this stub does not read or change it.
            mSecurityHandler.RemoveInheritance(msg.ObjInfo, msg.Copy);
            return new VoidMessage();
        }

        INetworkMessage AddInheritance(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            AddInheritanceMessage msg = new AddInheritanceMessage();
            msg.Deserialize(reader);

            finished.Notify();

            mSecurityHandler.AddInheritance(
                msg.ObjInfo,
                msg.ParentAclOwnerObj,
                msg.ClearPermissions);

            return new VoidMessage();
        }

        /// <summary>
        /// Passes three object infos to the handler: the target, a source and a destination.
        /// </summary>
        INetworkMessage ReplaceInheritance(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            ReplaceInheritanceMessage msg = new ReplaceInheritanceMessage();
            msg.Deserialize(reader);

            finished.Notify();

            mSecurityHandler.ReplaceInheritance(
                msg.ObjInfo,
                msg.SrcObjInfo,
                msg.DstObjInfo);

            return new VoidMessage();
        }

        INetworkMessage SetOwner(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SetOwnerMessage msg = new SetOwnerMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The long from SetOwner goes back unchanged in an Int64ResponseMessage; this stub
            // gives its value no meaning.
            long result = mSecurityHandler.SetOwner(msg.ObjInfo, msg.Owner);

            Int64ResponseMessage response = new Int64ResponseMessage();
            response.Response = result;
            return response;
        }

        INetworkMessage GetOwner(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetOwnerMessage msg = new GetOwnerMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // SEIDMessage is also used here as a request type, by ActivateUser, IsAdministrator,
            // DeactivateUser and GetNameFromSEID.
            Codice.CM.Common.SEID result = mSecurityHandler.GetOwner(msg.ObjInfo);

            SEIDMessage response = new SEIDMessage();
            response.SEID = result;
            return response;
        }

        INetworkMessage GetSecurityMembers(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // GetSecurityMembers, GetUsers and GetGroups share this request type and the array
            // reply type. They differ only in which handler query receives the pattern.
            GetSecurityMembersFromPattern msg = new GetSecurityMembersFromPattern();
            msg.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.SecurityMember[] result = mSecurityHandler.GetSecurityMembers(
                msg.Pattern);

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();
            // The array is placed in the reply exactly as the handler returned it, with no
            // filtering or reordering here.
            response.SecMemberArray = result;
            return response;
        }

        /// <summary>
        /// Same request and reply shapes as GetSecurityMembers; only the handler query changes.
        /// </summary>
        INetworkMessage GetUsers(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetSecurityMembersFromPattern msg = new GetSecurityMembersFromPattern();
            msg.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.SecurityMember[] result = mSecurityHandler.GetUsers(msg.Pattern);

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();
            response.SecMemberArray = result;
            return response;
        }

        /// <summary>
        /// Same request and reply shapes as GetSecurityMembers; only the handler query changes.
        /// </summary>
        INetworkMessage GetGroups(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetSecurityMembersFromPattern msg = new GetSecurityMembersFromPattern();
            msg.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.SecurityMember[] result = mSecurityHandler.GetGroups(msg.Pattern);

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();
            response.SecMemberArray = result;
            return response;
        }

        INetworkMessage GetSecurityMemberFromName(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetSecurityMemberFromNameMessage msg = new GetSecurityMemberFromNameMessage();
            msg.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.SecurityMember result = mSecurityHandler.GetSecurityMemberFromName(msg.Name);

            SecurityMemberResponseMessage response = new SecurityMemberResponseMessage();
            response.SecurityMember = result;
            return response;
        }

        INetworkMessage GetActiveUsers(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // A VoidMessage is deserialized even though none of its contents are used, so these
            // calls without parameters still follow the same read-then-Notify order as the others.
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.SEID[] result = mSecurityHandler.GetActiveUsers();

            SEIDArrayResponseMessage response = new SEIDArrayResponseMessage();
            response.SEIDArray = result;
            return response;
        }

        INetworkMessage GetInactiveUsers(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Mirrors GetActiveUsers: the request has no parameters and the reply is a SEID array.
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.SEID[] result = mSecurityHandler.GetInactiveUsers();

            SEIDArrayResponseMessage response = new SEIDArrayResponseMessage();
            response.SEIDArray = result;
            return response;
        }

        INetworkMessage GetMaxUsersNumber(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Same pattern as the other calls without parameters: deserialize a VoidMessage,
            // notify, then query the handler.
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            finished.Notify();
            // The int from the handler goes back unchanged in an Int32Message.
            int result = mSecurityHandler.GetMaxUserNumber();

            Int32Message response = new Int32Message();
            response.Int32 = result;
            return response;
        }

        INetworkMessage ActivateUser(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // The SEIDMessage type that other routines use as a reply carries the target user
            // here.
            SEIDMessage msg = new SEIDMessage();
            msg.Deserialize(reader);

            finished.Notify();
            mSecurityHandler.ActivateUser(msg.SEID);

            return new VoidMessage();
        }

        INetworkMessage IsAdministrator(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SEIDMessage msg = new SEIDMessage();
            msg.Deserialize(reader);

            finished.Notify();
            // The boolean is the only reply content, wrapped in a BoolResponseMessage.
            bool result = mSecurityHandler.IsAdministrator(msg.SEID);

            BoolResponseMessage response = new BoolResponseMessage();
            response.Response = result;
            return response;
        }

        INetworkMessage DeactivateUser(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SEIDMessage msg = new SEIDMessage();
            msg.Deserialize(reader);

            finished.Notify();
            mSecurityHandler.DeactivateUser(msg.SEID);

            return new VoidMessage();
        }

        INetworkMessage ChangeUserPassword(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            ChangeUserPasswordMessage msg = new ChangeUserPasswordMessage();
            msg.Deserialize(reader);

            finished.Notify();
            // Only the old and new passwords are forwarded; no user identifier is read from the
            // request.
            mSecurityHandler.ChangeUserPassword(msg.OldPassword, msg.NewPassword);

            return new VoidMessage();
        }

        INetworkMessage GetSEID(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetSEIDMessage msg = new GetSEIDMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Turns a user name and password into a SEID through the handler. The credentials are
            // used only as arguments to this call, and only the SEID goes back.
            Codice.CM.Common.SEID result = mSecurityHandler.GetSEID(msg.User, msg.Password);

            SEIDMessage response = new SEIDMessage();
            response.SEID = result;
            return response;
        }

        INetworkMessage GetNameFromSEID(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SEIDMessage msg = new SEIDMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The name is returned in a StringMessage exactly as the handler produced it.
            string result = mSecurityHandler.GetNameFromSEID(msg.SEID);

            StringMessage response = new StringMessage();
            response.Str = result;
            return response;
        }

        INetworkMessage GetSEIDFromName(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetSEIDFromNameMessage msg = new GetSEIDFromNameMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // IsGroup is passed alongside Name for the handler to resolve.
            Codice.CM.Common.SEID result = mSecurityHandler.GetSEIDFromName(
                msg.Name, msg.IsGroup);

            SEIDMessage response = new SEIDMessage();
            response.SEID = result;
            return response;
        }

        INetworkMessage CreateSecuredPath(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            CreateSecuredPathMessage msg = new CreateSecuredPathMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Create, Update and GetSecuredPath share SecuredPathInfoResponseMessage. Create and
            // GetSecuredPaths also take the same RepId, Path, Tag and BrIds arguments.
            Codice.CM.Common.SecuredPathInfo result = mSecurityHandler.CreateSecuredPath(
                msg.RepId, msg.Path, msg.Tag, msg.BrIds);

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();
            response.SecuredPathInfo = result;
            return response;
        }

        INetworkMessage UpdateSecuredPath(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            UpdateSecuredPathMessage msg = new UpdateSecuredPathMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Identifies the path by RepId and SecuredPathId rather than by path and tag, and
            // passes only the branch ids as new data.
            Codice.CM.Common.SecuredPathInfo result = mSecurityHandler.UpdateSecuredPath(
                msg.RepId, msg.SecuredPathId, msg.BrIds);

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();
            response.SecuredPathInfo = result;
            return response;
        }

        INetworkMessage GetSecuredPaths(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetSecuredPathsMessage msg = new GetSecuredPathsMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The handler's list is placed in the reply as returned.
            System.Collections.Generic.IList<Codice.CM.Common.SecuredPathInfo> result = mSecurityHandler.GetSecuredPaths(
                msg.RepId, msg.Path, msg.Tag, msg.BrIds);

            SecuredPathInfoListResponseMessage response = new SecuredPathInfoListResponseMessage();
            response.SecPathInfoList = result;
            return response;
        }

        INetworkMessage GetSecuredPath(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetSecuredPathMessage msg = new GetSecuredPathMessage();
            msg.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.SecuredPathInfo result = mSecurityHandler.GetSecuredPath(
                msg.RepId, msg.SecuredPathId);

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();
            response.SecuredPathInfo = result;
            return response;
        }

        /// <summary>
        /// Deletion takes the same RepId and SecuredPathId pair as GetSecuredPath.
        /// </summary>
        INetworkMessage DeleteSecuredPath(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            DeleteSecuredPathMessage msg = new DeleteSecuredPathMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Only an acknowledgement comes back; no information about the deleted path is
            // returned.
            mSecurityHandler.DeleteSecuredPath(msg.RepId, msg.SecuredPathId);
            return new VoidMessage();
        }

        INetworkMessage GetAllSecuredPaths(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetAllSecuredPathsMessage msg = new GetAllSecuredPathsMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Unlike GetSecuredPaths, only RepId narrows this query.
            System.Collections.Generic.IList<Codice.CM.Common.SecuredPathInfo> result = mSecurityHandler.GetAllSecuredPaths(
                msg.RepId);

            SecuredPathInfoListResponseMessage response = new SecuredPathInfoListResponseMessage();
            response.SecPathInfoList = result;
            return response;
        }

        /// <summary>
        /// Set once in the constructor and read by every dispatch routine.
        /// </summary>
        Codice.CM.Interfaces.ISecurityHandler mSecurityHandler;

        /// <summary>
        /// The bounds that Handles checks; they are fixed after construction.
        /// </summary>
        MethodRange mMethodRange;
    }
}
