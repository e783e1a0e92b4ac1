/*
 * Permission layer in front of whatever ILinkHandler is given through Chain. A denied check hands
 * control to SecurityHandler.ThrowSecurityAclException instead of reaching the chained handler.
 * When nothing is chained, calls return null, -1 or false, or do nothing. Lifecycle calls reach
 * the chained handler only if it is also an ICmService, and only if Chain ran before them.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using SecurityManager;

namespace Codice.CM.Server
{
    /// <summary>
    /// Forwards every call to the chained ILinkHandler. Only the lookups, deletion and renaming below check permissions.
    /// Creation, linking and unlinking are forwarded without a check here.
    /// </summary>
    public class SecuredLinkHandler : MarshalByRefObject, IChain, ILinkHandler, ICmService
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Chain(object dst, string interfaceName)
        {
            // The first ILinkHandler wins; later calls and other interface names leave it
            // unchanged.
            if (interfaceName == "ILinkHandler" && mChained == null)
            {
                mChained = (ILinkHandler)dst;
            }
        }

        /// <summary>
        /// The object id is the ACL target, and on denial the permission's name is passed to
        /// ThrowSecurityAclException.
        /// </summary>
        void CheckPermission(RepId repId, long objId, Permissions permission)
        {
            if (SecurityFactory.GetCheckPermission().CheckRepObjectPermission(repId, objId, permission))
                return;

            SecurityHandler.ThrowSecurityAclException(repId, objId, permission.ToString());
        }
        public void SetGarage(ServiceGarage garage)
        {
             if (mChained is ICmService)
             {
                 ((ICmService)mChained).SetGarage(garage);
             }
        }

        public void InitService()
        {
            if (mChained is ICmService)
            {
                ((ICmService)mChained).InitService();
            }
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
            {
                ((ICmService)mChained).ShutdownService();
            }
        }

        public LinkInfo CreateLink(RepId repId, LinkInfo info)
        {
            if (mChained == null)
                return null;
                
            return mChained.CreateLink(repId, info);
        }

        public void DeleteLink(RepId repId, long linkId)
        {
            // The check runs before the null-chain test, so a caller without rm gets the security
            // error even when nothing is chained.
            CheckPermission(repId, linkId, Permissions.rm);
            if (mChained == null)
                return;
                
            mChained.DeleteLink(repId, linkId);
        }

        public void RenameLink(RepId repId, long linkId, string newName)
        {
            CheckPermission(repId, linkId, Permissions.rename);
            if (mChained == null)
                return;
                
            mChained.RenameLink(repId, linkId, newName);
        }

        public long LinkObjects(RepId repId, String linkName,
                                    long srcObjId, long dstObjId)
        {
            // -1 stands in for a realization id when nothing is chained.
            if (mChained == null)
                return -1;

            return mChained.LinkObjects(repId, linkName, srcObjId, dstObjId);
        }

        public long LinkObjects(RepId repId, String linkName,
            long srcObjId, long dstObjId, ulong utcTimeTicks)
        {
            if (mChained == null)
                return -1;

            return mChained.LinkObjects(repId, linkName, srcObjId, dstObjId, utcTimeTicks);
        }

        public void UnlinkObjects(RepId repId, String linkName,
                                  long srcObjId, long dstObjId)
        {
            if (mChained == null)
                return;

            mChained.UnlinkObjects(repId, linkName, srcObjId, dstObjId);
        }

        public LinkInfo GetLinkInfo(RepId repId, long linkId)
        {
            // Read permission on the link id is required even when no handler is chained.
            CheckPermission(repId, linkId, Permissions.read);
            if (mChained != null)
                return mChained.GetLinkInfo(repId, linkId);

            return null;
        }

        public LinkInfo GetLinkInfoByName(RepId repId, string lnkName)
        {
            if (mChained == null)
                return null;

            // The check needs the link id, so it runs after the lookup; an unknown name returns
            // null with no check.
            LinkInfo linkInfo = mChained.GetLinkInfoByName(repId, lnkName);
            if (linkInfo == null)
                return null;

            CheckPermission(repId, linkInfo.Id, Permissions.read);

            return linkInfo;
        }

        public LinkInfo[] GetLinkList(RepId repId)
        {
            if (mChained == null)
                return null;

            LinkInfo[] links = mChained.GetLinkList(repId);
            if (links != null)
            {
                // View, not read, is required on every link, and one denied link fails the whole
                // listing rather than being filtered out.
                foreach (LinkInfo aLink in links)
                {
                    CheckPermission(repId, aLink.Id, Permissions.view);
                }
            }

            return links;
        }

        public bool LinkExists(RepId repId, string lnkName, long srcObjId, long dstObjId)
        {
            if (mChained == null)
                return false;

            return mChained.LinkExists(repId, lnkName, srcObjId, dstObjId);
        }

        public bool ExistsIntervalTo(RepId repId, string lnkName, long initObj,
            long finalObj, long dstObj)
        {
            if (mChained == null)
                return false;

            return mChained.ExistsIntervalTo(repId, lnkName, initObj, finalObj, dstObj);
        }

        ILinkHandler mChained = null;
    }
}
