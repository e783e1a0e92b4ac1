/*
 * Security decorator for branch operations: each call checks the current user's permissions
 * through the security factory and forwards to the next IBranchHandler set by Chain. Create,
 * delete and rename are checked by id before forwarding. Reads fetch the branch first and check
 * read permission against its owner and ACL id. Throwing checks abort the whole call, while
 * GetBranchList blanks the entries the user may not read. With no chained handler, most calls
 * return a default without forwarding. Lifecycle calls are forwarded only to a chained handler
 * that implements ICmService.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Codice.CM.Server
{
    public class SecuredBranchHandler : System.MarshalByRefObject, IChain, Codice.CM.Interfaces.IBranchHandler, ICmService
    {
        /// <summary>
        /// A null lease keeps this remoting object alive for the server's lifetime.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Chain(object dst, string interfaceName)
        {
            // Keeps only the first IBranchHandler destination; later calls cannot replace it.
            if (interfaceName == "IBranchHandler" && mChained == null)
            {
                mChained = (IBranchHandler)dst;
            }
        }

        public BranchInfo CreateBranch(BranchInfo info)
        {
            // This overload runs the permission check even when nothing is chained, so an
            // unauthorized create fails the check instead of simply returning null.
            CheckCreateBranchPermissions(info);

            if (mChained != null)
                return mChained.CreateBranch(info);

            return null;
        }

        public BranchInfo CreateBranch(BranchInfo info, ulong utcTimeTicks)
        {
            if (mChained == null)
                return null;

            CheckCreateBranchPermissions(info);

            return mChained.CreateBranch(info, utcTimeTicks);
        }

        public bool CheckBranchExists(BranchInfo info)
        {
            if (mChained == null)
                return false;

            return mChained.CheckBranchExists(info);
        }

        public void DeleteBranch(RepId repId, long branchId)
        {
            CheckPermission(repId, branchId, Permissions.rm, true);

            if (mChained == null)
                return;

            mChained.DeleteBranch(repId, branchId);
        }

        /// <summary>
        /// A ParentBranch of -1 marks a top-level branch, which needs mktoplevelbranch on the
        /// repository; any other value needs mkchildbranch on that parent branch. Null info or an
        /// invalid RepId fail the CmAssert checks first.
        /// </summary>
        void CheckCreateBranchPermissions(BranchInfo brInfo)
        {
            CmAssert.CheckForNullParams(brInfo);
            CmAssert.AssertFalse(brInfo.RepId.Equals(RepId.Invalid));

            if (brInfo.ParentBranch != -1)
            {
                CheckPermission(
                    brInfo.RepId,
                    brInfo.ParentBranch,
                    Permissions.mkchildbranch,
                    true);
            }
            else
            {
                CheckRepositoryPermission(
                    brInfo.RepId,
                    Permissions.mktoplevelbranch,
                    true);
            }
        }

        public void RenameBranch(RepId repId, long branchId, string newName)
        {
            CheckPermission(repId, branchId, Permissions.rename, true);

            if (mChained != null)
                mChained.RenameBranch(repId, branchId, newName);
        }

        public BranchInfo GetBranchInfo(RepId repId, System.Guid brGuid)
        {
            if (mChained == null)
                return null;

            // The branch is loaded before the check because the owner and ACL id the check needs
            // come from the loaded info. A missing branch returns null without any check.
            BranchInfo bi = mChained.GetBranchInfo(repId, brGuid);

            if (bi == null)
                return null;

            CheckPermission(repId, bi.Id, bi.Owner, bi.FIdAcl, Permissions.read, true);

            return bi;
        }

        public BranchInfo GetBranchInfo(
            RepId repId,
            long branchId)
        {
            if (mChained == null)
                return null;

            BranchInfo bi = mChained.GetBranchInfo(repId, branchId);

            if (bi == null)
                return null;

            CheckPermission(
                repId, bi.Id, bi.Owner, bi.FIdAcl,
                Permissions.read, true);

            return bi;
        }

        public System.Collections.Generic.List<BranchInfo> GetBranchInfos(
            RepId repId,
            System.Collections.Generic.List<long> branchIds)
        {
            if (mChained == null)
                return null;

            var bis = mChained.GetBranchInfos(repId, branchIds);

            if (bis == null)
                return null;

            // Null entries are skipped, and every other entry uses the throwing check, so one
            // unreadable branch fails the whole call.
            foreach (var bi in bis)
            {
                if (bi == null)
                    continue;

                CheckPermission(
                    repId, bi.Id, bi.Owner, bi.FIdAcl,
                    Permissions.read, true);
            }

            return bis;
        }

        public BranchInfo GetBranchInfoByName(
            RepId repId,
            string branchName)
        {
            if (mChained == null)
                return null;

            BranchInfo bi = mChained.GetBranchInfoByName(repId, branchName);

            if (bi == null)
                return null;

            CheckPermission(repId, bi.Id, bi.Owner, bi.FIdAcl, Permissions.read, true);

            return bi;
        }

        public BranchInfo[] GetBranchList(RepId repId)
        {
            if (mChained == null)
                return null;

            BranchInfo[] items = mChained.GetBranchList(repId);

            if (items != null)
            {
                // Unreadable branches are replaced by null in place instead of throwing, so the
                // array keeps its length and callers must skip null slots. For example, with three
                // branches where only the first is readable, the result is [b1, null, null].
                for (int i = 0; i < items.Length; i++)
                {
                    BranchInfo brInfo = items[i];
                    if (!CheckPermission(
                        repId, brInfo.Id, brInfo.Owner, brInfo.FIdAcl,
                        Permissions.read, false))
                    {
                        items[i] = null;
                    }
                }
            }

            return items;
        }

        public MergeLink[] GetBranchHistory(RepId repId, long branchId)
        {
            if (mChained == null)
                return null;

            return mChained.GetBranchHistory(repId, branchId);
        }

        public BranchInfo GetMainBranch(RepId repId)
        {
            if (mChained == null)
                return null;

            BranchInfo bi = mChained.GetMainBranch(repId);
            if (bi == null)
                return null;

            CheckPermission(repId, bi.Id, bi.Owner, bi.FIdAcl, Permissions.read, true);

            return bi;
        }

        public void UpdateBranchHead(RepId repId, long branchId, long changesetId)
        {
            if (mChained == null)
                return;

            mChained.UpdateBranchHead(repId, branchId, changesetId);
        }

        public bool IsBranchEmpty(RepId repId, long branchId)
        {
            if (mChained == null)
                return true;

            return mChained.IsBranchEmpty(repId, branchId);
        }

        /// <summary>
        /// Lifecycle calls reach the chained handler only when it also implements ICmService.
        /// </summary>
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

        /// <summary>
        /// Checks by object id alone, for operations where no branch info is loaded. On failure,
        /// the repository security exception helper is called when bExceptOnFail is set; otherwise
        /// false is returned.
        /// </summary>
        static bool CheckPermission(
            RepId repId,
            long objId,
            Permissions permission,
            bool bExceptOnFail)
        {
            if (SecurityManager.SecurityFactory.GetCheckPermission().CheckRepObjectPermission(
                repId,
                objId,
                permission))
            {
                return true;
            }

            if (bExceptOnFail)
            {
                SecurityManager.SecurityHandler.ThrowRepoSecurityAclException(
                    repId,
                    permission.ToString());
            }

            return false;
        }

        /// <summary>
        /// Checks with the owner and ACL id taken from a loaded BranchInfo. On failure,
        /// ThrowSecurityAclException is called for the object when bExceptOnFail is set; otherwise
        /// false is returned.
        /// </summary>
        static bool CheckPermission(
            RepId repId,
            long objId,
            SEID objOwner,
            long objAclId,
            Permissions permission,
            bool bExceptOnFail)
        {
            if (SecurityManager.SecurityFactory.GetCheckPermission().CheckRepObjectPermission(
                repId,
                objId,
                objOwner,
                objAclId,
                permission))
            {
                return true;
            }

            if (bExceptOnFail)
            {
                SecurityManager.SecurityHandler.ThrowSecurityAclException(
                    repId,
                    objId,
                    permission.ToString());
            }

            return false;
        }

        /// <summary>
        /// Repository-level check; unlike the two object checks, it throws the exception returned
        /// by NewSecurityAclException for the repository.
        /// </summary>
        static bool CheckRepositoryPermission(
            RepId repId,
            Permissions permission,
            bool bExceptOnFail)
        {
            if (SecurityManager.SecurityFactory.GetCheckPermission().CheckRepositoryPermission(
                    repId,
                    permission))
                return true;

            if (bExceptOnFail)
                throw SecurityManager.SecurityHandler.NewSecurityAclException(
                    new SOTRepository(repId), permission.ToString());

            return false;
        }

        IBranchHandler mChained;
    }
}
