/*
 * Turns an ACL into either a flat list of effective permissions or an AclInfo tree whose creator
 * objects are resolved into object descriptions. Both public methods start from the same shared
 * PermissionCalculator, which builds the AclInfo tree of the ACL and its inherited ACLs.
 * GetCalculatedPermissions walks that tree to collect each distinct SEID, then asks the calculator
 * for the permission of each SEID on its own. GetAclInfo instead rewrites the tree in place. It
 * replaces SOTInfo creator objects with info objects fetched from handler services or built from
 * server settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using SecurityManager.CheckPerm;

namespace SecurityManager
{
    public class AclCalculator
    {
        /// <summary>
        /// Returns one entry per distinct SEID found anywhere in the tree, in the order
        /// GetAllInvolvedSEIDs found them. Each permission is computed with a list holding only
        /// that SEID, so it reflects that SEID alone and not a combination of SEIDs. An ACL with no
        /// SEIDs gives an empty array.
        /// </summary>
        public AclEntry[] GetCalculatedPermissions(Acl acl)
        {
            AclInfo info = mPermissionCalculator.BuildAclInfo(acl);

            IList seids = GetAllInvolvedSEIDs(info);
            AclEntry[] result = new AclEntry[seids.Count];

            int i = 0;
            foreach (SEID seid in seids)
            {
                var aclEntry = new AclEntry();
                aclEntry.Seid = seid;
                var list = new ArrayList();
                list.Add(seid);
                // Each entry keeps a Clone of the returned Permission rather than the returned
                // object itself.
                aclEntry.Perm = (Permission)mPermissionCalculator.GetPermission(info, list).Clone();
                result[i++] = aclEntry;
            }
            return result;
        }

        public AclInfo GetAclInfo(Acl acl)
        {
            AclInfo info = mPermissionCalculator.BuildAclInfo(acl);
            FillCreatorObjects(info);
            return info;
        }

        /// <summary>
        /// Depth-first walk with an explicit stack. The entries of a popped node are read before
        /// its inherited children are pushed, and children pop in reverse order, so for a root with
        /// children A then B the SEIDs come from root, B, then A. Null entry lists, null SEIDs and
        /// repeated SEIDs are skipped. The repeat check calls Contains on the list, which scans
        /// every SEID kept so far.
        /// </summary>
        IList GetAllInvolvedSEIDs(AclInfo info)
        {
            IList result = new ArrayList();

            Stack seeds = new Stack();
            seeds.Push(info);
            while (seeds.Count > 0)
            {
                AclInfo next = (AclInfo)seeds.Pop();
                if (next.Entries != null)
                {
                    foreach (AclEntry entry in next.Entries)
                    {
                        if (entry.Seid == null)
                            continue;
                        if (!result.Contains(entry.Seid))
                            result.Add(entry.Seid);
                    }
                }
                if (next.Inheritance != null)
                {
                    foreach (AclInfo child in next.Inheritance)
                    {
                        seeds.Push(child);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Recurses through every inherited AclInfo. Only creator objects that are SOTInfo are
        /// replaced, and any other value is left as is. A SOT that GetInfoFromSOT cannot map
        /// becomes null.
        /// </summary>
        void FillCreatorObjects(AclInfo acl)
        {
            if (acl.CreatorObject is PermissionCalculator.SOTInfo)
            {
                acl.CreatorObject = GetInfoFromSOT(
                    (acl.CreatorObject as PermissionCalculator.SOTInfo).sot);
            }

            if (acl.Inheritance == null)
                return;

            foreach (AclInfo child in acl.Inheritance)
                FillCreatorObjects(child);
        }

        /// <summary>
        /// Maps a SOT to an ObjectInfo. The server and repository cases take the full server name
        /// from ServerSettings. Repository objects are dispatched on the ObjectType from the data
        /// query, and each type except Item is loaded through the handler service of that name;
        /// items are built from the ids alone. Any other SOT or object type returns null.
        /// </summary>
        ObjectInfo GetInfoFromSOT(SOT obj)
        {
            if (obj is SOTRepositoryServer)
            {
                RepositoryServerInfo serverInfo = new RepositoryServerInfo();
                serverInfo.ServerName = ServerSettings.Get().GetFullServer();
                return serverInfo;
            }

            if (obj is SOTRepository)
            {
                IRepositoryHandler handler =
                    (IRepositoryHandler)
                        ServiceGarage.Get().FindService("RepositoryHandler");

                RepositoryInfo repInfo = handler.GetRepositoryInfo(
                    ((SOTRepository)obj).RepId);

                repInfo.SetExplicitServer(ServerSettings.Get().GetFullServer());

                return repInfo;
            }

            if (obj is SOTRepObject)
            {
                RepId repId = ((SOTRepObject)obj).RepId;
                long objId = ((SOTRepObject)obj).ObjId;

                ObjectType type =
                    Codice.CM.Data.DataQueryFactory.Get().GetObjectType(repId, objId);

                if (type == ObjectType.Attribute)
                {
                    IAttributeHandler handler =
                        (IAttributeHandler)ServiceGarage.Get().FindService("AttributeHandler");

                    return handler.GetAttributeInfo(repId, objId);
                }

                if (type == ObjectType.Branch)
                {
                    IBranchHandler handler =
                        (IBranchHandler)ServiceGarage.Get().FindService("BranchHandler");

                    return handler.GetBranchInfo(repId, objId);
                }

                if (type == ObjectType.Item)
                {
                    ItemInfo itemInfo = new ItemInfo();
                    itemInfo.RepId = repId;
                    itemInfo.Id = objId;
                    return itemInfo;
                }

                if (type == ObjectType.Link)
                {
                    ILinkHandler handler =
                        (ILinkHandler)ServiceGarage.Get().FindService("LinkHandler");

                    return handler.GetLinkInfo(repId, objId);
                }

                if (type == ObjectType.Marker)
                {
                    IMarkerHandler handler =
                        (IMarkerHandler)ServiceGarage.Get().FindService("MarkerHandler");

                    return handler.GetMarkerInfo(repId, objId);
                }

                if (type == ObjectType.Revision)
                {
                    IItemHandler handler =
                        (IItemHandler)ServiceGarage.Get().FindService("ItemHandler");

                    return handler.GetRevisionInfo(repId, objId);
                }

                if (type == ObjectType.SecuredPath)
                {
                    ISecurityHandler handler =
                        (ISecurityHandler)ServiceGarage.Get().FindService("SecurityHandler");

                    return handler.GetSecuredPath(repId, objId);
                }
            }

            return null;
        }

        readonly PermissionCalculator mPermissionCalculator =
            new PermissionCalculator(null);
    }
}
