/*
 * Enforces repository and repository-server permissions in front of another IRepositoryHandler,
 * which it receives through Chain and then forwards each call to. Operations that create or add
 * repositories, or inspect the server, check server-level permissions. Operations on one
 * repository check that repository's permissions, falling back to server permissions when the
 * repository reports it was not upgraded correctly. Listing forwards first and then prunes the
 * result to what the caller may see. Most calls return null or do nothing while no handler is
 * chained, and the service lifecycle calls are forwarded only when the chained handler also
 * implements ICmService.
 */
using System;
using System.Collections;

using Codice.LogWrapper;

using PlasticPipe.Server;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    public class SecuredRepositoryHandler : MarshalByRefObject,
        IChain, IRepositoryHandler, ICmService
    {
        #region remoting support

        public override object InitializeLifetimeService()
        {
            return null;
        }

        #endregion

        #region IChain Members

        /// <summary>
        /// Only the first IRepositoryHandler destination is kept; every later call is ignored.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if ((interfaceName == "IRepositoryHandler") &&
                (mChained == null))
            {
                mChained = (IRepositoryHandler)dst;
            }
        }

        #endregion

        #region IRepositoryHandler Members

        /// <summary>
        /// A denied server-level permission throws an ACL exception for the repository server
        /// security object.
        /// </summary>
        void CheckRepositoryServerPermission(Permissions permission)
        {
            if (!SecurityManager.SecurityFactory.GetCheckPermission().CheckRepServerPermission(permission))
            {
                throw SecurityManager.SecurityHandler.NewSecurityAclException(
                    new SOTRepositoryServer(),
                    permission.ToString());
            }
        }

        /// <summary>
        /// Throws on denial. A repository not upgraded correctly is checked against the same
        /// permission at server level instead; any other CmException propagates unchanged.
        /// </summary>
        static void CheckRepositoryPermission(RepId repId,
            Permissions permission)
        {
            try
            {
                if (SecurityManager.SecurityFactory.GetCheckPermission().
                    CheckRepositoryPermission(repId, permission))
                {
                    return;
                }

                throw SecurityManager.SecurityHandler.
                    NewSecurityAclException(
                        new SOTRepository(repId),
                        permission.ToString());
            }
            catch (CmException ex)
            {
                if (ex.KeyMessage != "REPOSITORY_WASNT_UPGRADED_CORRECTLY")
                    throw;

                if (SecurityManager.SecurityFactory.GetCheckPermission().
                    CheckRepServerPermission(permission))
                {
                    return;
                }

                throw SecurityManager.SecurityHandler.
                    NewSecurityAclException(
                        new SOTRepository(repId),
                        permission.ToString());
            }
        }

        /// <summary>
        /// With bExceptOnFail set, a denial throws; without it, a denial returns false. Even then,
        /// unknown-user, invalid-password and no-permission CmExceptions are rethrown, and other
        /// CmException keys give false.
        /// </summary>
        static bool CheckRepositoryPermission(RepId repId, SEID repOwner,
            Permissions permission, bool bExceptOnFail)
        {
            try
            {
                if (SecurityManager.SecurityFactory.GetCheckPermission().
                    CheckRepositoryPermission(repId, repOwner, permission))
                {
                    return true;
                }

                if (!bExceptOnFail)
                    return false;

                throw SecurityManager.SecurityHandler.
                    NewSecurityAclException(
                        new SOTRepository(repId),
                        permission.ToString());
            }
            catch (CmException ex)
            {
                if (ex.KeyMessage == "REPOSITORY_WASNT_UPGRADED_CORRECTLY")
                {
                    if (SecurityManager.SecurityFactory.GetCheckPermission().
                        CheckRepServerPermission(permission))
                    {
                        return true;
                    }

                    if (!bExceptOnFail)
                        return false;

                    throw SecurityManager.SecurityHandler.
                        NewSecurityAclException(
                            new SOTRepository(repId),
                            permission.ToString());
                }

                if (bExceptOnFail)
                    throw;

                if (ex.KeyMessage == "SECURITY_USER_UNKNOWN" ||
                    ex.KeyMessage == "SECURITY_INVALID_PASSWORD" ||
                    ex.KeyMessage == "SECURITY_NO_PERM_FOR_OPERATION")
                    throw;

                return false;
            }
        }

        public bool CheckRepositoryExists(string repositoryName)
        {
            return CheckRepositoryExists(repositoryName, RepositoryQueryFactory.Get());
        }

        /// <summary>
        /// An unknown name returns false without a permission check; an existing repository
        /// requires view permission and throws rather than returning false when it is denied.
        /// </summary>
        public static bool CheckRepositoryExists(string repositoryName,
            IRepositoryQuery repositoryQuery)
        {
            RepositoryInfo repInfo = repositoryQuery.GetRepositoryInfoByName(repositoryName);
            if (repInfo == null)
                return false;

            CheckRepositoryPermission(repInfo.Id, repInfo.Owner, Permissions.view, true);
            return true;
        }

        public RepositoryInfo CreateRepository(string repositoryName)
        {
            // Creation needs the server-level mkrepository permission, checked before forwarding;
            // with no chained handler the result is null.
            CheckRepositoryServerPermission(Permissions.mkrepository);
            if (mChained != null)
                return mChained.CreateRepository(repositoryName);
            return null;
        }

        public void AddRepository(string repositoryDb, string repositoryName)
        {
            CmAssert.CheckForEmptyStringParam(repositoryDb);
            CmAssert.CheckForEmptyStringParam(repositoryName);
            CheckRepositoryServerPermission(Permissions.mkrepository);
            if (mChained != null)
                mChained.AddRepository(repositoryDb, repositoryName);
        }

        public void DeleteRepository(RepId repId)
        {
            // Delete and rename are checked against the target repository's own permissions before
            // forwarding.
            CheckRepositoryPermission(repId, Permissions.rmrepository);

            if (mChained != null)
                mChained.DeleteRepository(repId);
        }

        public void RenameRepository(RepId repId, string newName)
        {
            CheckRepositoryPermission(repId, Permissions.rename);

            if (mChained != null)
                mChained.RenameRepository(repId, newName);
        }

        public RepositoryInfo[] GetRepositoryList()
        {
            if (mChained == null)
                return null;
            int ts;

            ts = Environment.TickCount;
            RepositoryInfo[] repInfos = mChained.GetRepositoryList();
            mLog.DebugFormat("GetRepositoryList - list retrieved in {0} ms", Environment.TickCount - ts);

            // A null list from the chained handler, such as after its logged failure, becomes an
            // empty array so that pruning and callers always get an array.
            if (repInfos == null)
                return new RepositoryInfo[] { };

            ts = Environment.TickCount;
            // Repositories the caller may not see are removed here, after the full list is
            // fetched.
            RepositoryInfo[] checkedRepInfos = SecurityManager.SecurityFactory.
                GetCheckPermission().PruneRepositoryList(repInfos);
            mLog.DebugFormat("GetRepositoryList - security checked in {0} ms", Environment.TickCount - ts);

            return checkedRepInfos;
        }

        public RepositoryInfo GetRepositoryInfo(RepId repositoryId)
        {
            CmAssert.AssertForNullParams(repositoryId);

            if (mChained == null)
                return null;

            int tsTot, tsSec;

            tsTot = Environment.TickCount;
            // The permission is checked before the chained lookup, so a denied caller never
            // reaches it.
            CheckRepositoryPermission(repositoryId, Permissions.view);
            tsSec = Environment.TickCount;

            RepositoryInfo repInfo = mChained.GetRepositoryInfo(repositoryId);
            mLog.DebugFormat("GetRepositoryInfo - total:{0} ms, security:{1} ms", Environment.TickCount - tsTot, Environment.TickCount - tsSec);
            return repInfo;
        }

        public RepositoryInfo GetRepositoryInfo(string name)
        {
            CmAssert.CheckForEmptyStringParam(name);

            if (mChained == null)
                return null;

            int tsTot, tsSec;

            tsTot = Environment.TickCount;
            // The repository is fetched first because the permission check needs its id and owner;
            // a null result is returned as is, without a check.
            RepositoryInfo info = mChained.GetRepositoryInfo(name);
            tsSec = Environment.TickCount;

            if (info != null)
            {
                CheckRepositoryPermission(info.Id, info.Owner, Permissions.view, true);
            }

            mLog.DebugFormat("GetRepositoryInfo - total:{0} ms, security:{1} ms", Environment.TickCount - tsTot, Environment.TickCount - tsSec);

            return info;
        }

        public void RepCommitTransaction(Guid trId)
        {
            if (mChained == null)
                return;

            mChained.RepCommitTransaction(trId);
        }

        public void RepRollbackTransaction(Guid trId)
        {
            if (mChained == null)
                return;

            mChained.RepRollbackTransaction(trId);
        }

        public RepositoryServerInfo GetRepositoryServerInfo()
        {
            if (mChained == null)
                return null;

            // The chained check is skipped when nothing is chained, so the null return then comes
            // without any permission check.
            CheckRepositoryServerPermission(Permissions.view);

            return mChained.GetRepositoryServerInfo();
        }

        public IList CheckRepositoryServerDB()
        {
            if (mChained == null)
                return null;

            CheckRepositoryServerPermission(Permissions.view);

            return mChained.CheckRepositoryServerDB();
        }

        public IList CheckRepositoryDB(RepId repId)
        {
            if (mChained == null)
                return null;

            // Checking one repository's database needs view permission on that repository.
            CheckRepositoryPermission(repId, Permissions.view);

            return mChained.CheckRepositoryDB(repId);
        }

        /// <summary>
        /// Connection and working mode come from the security factory, not from the chained
        /// handler.
        /// </summary>
        public bool CheckConnection()
        {
            return SecurityManager.SecurityFactory.CheckConnection();
        }

        public SEIDWorkingMode GetWorkingMode()
        {
            return SecurityManager.SecurityFactory.GetWorkingMode();
        }

        public bool CheckConnection(string repName)
        {
            // When the security connection check fails, the repository is not looked up; otherwise
            // existence is answered by the chained handler.
            if (!CheckConnection())
                return false;

            return mChained.CheckConnection(repName);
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

        public void InitOrganization(string organization)
        {
            // Forwarded only when the chained handler is the concrete RepositoryHandler, since
            // InitOrganization is not part of IRepositoryHandler.
            if ((mChained as RepositoryHandler)!=null)
                (mChained as RepositoryHandler).InitOrganization(organization);
        }

        IRepositoryHandler mChained;

        static readonly ILog mLog = LogManager.GetLogger("Repository");
    }
}
