/*
 * Guards marker operations with permission checks and passes each allowed call on to the chained
 * IMarkerHandler. Permission queries go to the security factory's checker. Object-level failures
 * are raised through the security handler, and repository-level failures throw a new ACL
 * exception. Writes are checked before forwarding, while name lookups and listings fetch first and
 * then check or filter what came back. With nothing chained, calls return null, false or nothing,
 * though some still run their permission check first.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;

namespace Codice.CM.Server
{
    public class SecuredMarkerHandler : System.MarshalByRefObject, IChain,
        IMarkerHandler, ICmService
    {
        #region IChain Members

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Chain( object dst, string interfaceName )
        {
            if (interfaceName == "IMarkerHandler" && mChained == null)
                mChained = (IMarkerHandler)dst;
        }
        #endregion

        #region Security

        private void CheckPermission(RepId repId, long objId,
            Permissions permission)
        {
            // On failure the security handler's ThrowSecurityAclException is called with the
            // object and the permission name.
            if (!SecurityManager.SecurityFactory.GetCheckPermission().CheckRepObjectPermission(
                repId, objId, permission))
                SecurityManager.SecurityHandler.ThrowSecurityAclException(
                    repId, objId, permission.ToString());
        }

        private void CheckRepositoryPermission(RepId repId,
            Permissions permission)
        {
            if (!SecurityManager.SecurityFactory.GetCheckPermission().CheckRepositoryPermission(
                repId, permission))
                throw SecurityManager.SecurityHandler.NewSecurityAclException(
                    new SOTRepository(repId), permission.ToString());
        }

        #endregion

        #region ICmService Members

        public void SetGarage(ServiceGarage garage)
        {
            if (mChained is ICmService)
                ((ICmService)mChained).SetGarage(garage);
        }

        public void InitService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).InitService();
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).ShutdownService();
        }
        #endregion

        #region IMarkerHandler

        public MarkerInfo CreateMarker( RepId repId, MarkerInfo mkInfo )
        {
            // Permissions are checked even when nothing is chained, so a denied caller gets a
            // security error rather than null.
            CheckCreateMarkerPermissions(repId, mkInfo);

            if (mChained != null)
                return mChained.CreateMarker( repId, mkInfo );
            return null;
        }

        public MarkerInfo CreateMarker(
            RepId repId,
            MarkerInfo mkInfo,
            ulong utcTimeTicks )
        {
            // Here the null check comes first, so with nothing chained no permission check runs
            // and null is returned.
            if ( mChained == null )
                return null;

            CheckCreateMarkerPermissions( repId, mkInfo );

            return mChained.CreateMarker( repId, mkInfo, utcTimeTicks );
        }

        public bool CheckMarkerExists( RepId repId, MarkerInfo mkInfo )
        {
            if ( mChained == null )
                return false;

            return mChained.CheckMarkerExists( repId, mkInfo );
        }

        public void DeleteMarker(RepId repId, long mkId)
        {
            CheckPermission(repId, mkId, Permissions.rmlabel);

            if (mChained != null)
                mChained.DeleteMarker(repId, mkId);
        }

        public void RenameMarker(RepId repId, long mkId, string newName)
        {
            CheckPermission(repId, mkId, Permissions.rename );

            if (mChained != null)
                mChained.RenameMarker(repId, mkId, newName);
        }

        public void MarkChangeset(RepId repId, long mkId, long csetId)
        {
            if (mChained == null)
                return;

            // Checks view and applylabel on the marker, and applylabel on the changeset's branch,
            // before the marker is moved.
            CheckApplyMarkerPermission(repId, mkId, csetId);

            mChained.MarkChangeset(repId, mkId, csetId);
        }

        /// <summary>
        /// Resolves the changeset's branch through the ItemHandler service so that branch ACLs can
        /// be checked; a missing changeset fails with CHANGESET_DOESNTEXIST. Because the method is
        /// virtual, it can be overridden to resolve the branch differently.
        /// </summary>
        protected virtual long GetChangesetBranchId(RepId repId, long csetId)
        {
            IItemHandler ItemH = (IItemHandler)ServiceGarage.Get().FindService(
                "ItemHandler");
            ChangesetInfo csetInfo = ItemH.GetChangesetInfo(repId, csetId);
            if (csetInfo == null)
                throw new CmException("CHANGESET_DOESNTEXIST", csetId);
            return csetInfo.BranchId;
        }

        private void CheckCreateMarkerPermissions(RepId repId, MarkerInfo mkInfo)
        {
            // The repository-level mklabel right is required before the marker and branch checks,
            // so a caller without it fails before the changeset lookup.
            CheckRepositoryPermission(repId, Permissions.mklabel );

            CheckApplyMarkerPermission(repId, mkInfo.Id, mkInfo.Changeset);
        }

        private void CheckApplyMarkerPermission(
            RepId repId, long mkId, long csetId)
        {
            CheckPermission(repId, mkId, Permissions.view );
            CheckPermission(repId, mkId, Permissions.applylabel);

            // Applying a label needs the right on the target branch as well as on the marker. The
            // branch id comes from the changeset.
            long brId = GetChangesetBranchId(repId, csetId);
            CheckPermission(repId, brId, Permissions.applylabel);
        }

        public MarkerInfo GetMarkerInfo( RepId repId, long mkId )
        {
            CheckPermission( repId, mkId, Permissions.read );

            if (mChained != null)
                return mChained.GetMarkerInfo( repId, mkId );

            return null;
        }

        public MarkerInfo GetMarkerInfoByName( RepId repId, string markerName )
        {
            if ( mChained == null )
                return null;

            // The marker id is only known after the lookup, so the read check follows it. An
            // unknown name returns null without any permission check.
            MarkerInfo mk = mChained.GetMarkerInfoByName( repId, markerName );
            if ( mk == null )
                return null;

            CheckPermission( repId, mk.Id, Permissions.read );

            return mk;
        }

        public MarkerInfo[] GetMarkerList(RepId repId)
        {
            if ( mChained == null )
                return null;

            MarkerInfo[] mkList = mChained.GetMarkerList( repId );

            if (mkList != null)
            {
                for (int i = 0; i < mkList.Length; i++)
                {
                    MarkerInfo mk = mkList[i];

                    // Entries the caller cannot view become null in place, so the array keeps its
                    // length and callers must skip null entries. The owner and ACL id come from
                    // the listed marker.
                    if (!HasPermissions(repId, mk.Id, mk.Owner, mk.FIdAcl,
                        Permissions.view, false))
                        mkList[i] = null;
                }
            }

            return mkList;
        }

        private static bool HasPermissions(RepId repId, long objId,
            SEID objOwner, long objAclId, Permissions permission,
            bool bExceptOnFail)
        {
            // Passes the marker's owner and ACL id so the checker decides from the listed data;
            // the checker's result is returned as is.
            return SecurityManager.SecurityFactory.GetCheckPermission().CheckRepObjectPermission(repId, objId,
                objOwner, objAclId, permission);
        }
        #endregion

        IMarkerHandler mChained;
    }
}
