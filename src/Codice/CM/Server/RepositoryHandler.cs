/*
 * Creates, deletes, renames, lists and looks up repositories through the repository store and
 * query factories, and starts up and shuts down the repository backend. Creating a repository
 * checks the name and resolves an optional module parent. It then creates the secured repository
 * and seeds it with a root item, a main branch, a root revision and the built-in link types.
 * Finally it registers the repository with licensing, the store, partial usage and the audit log.
 * InitService initializes every organization and then registers this object as the owner locator
 * for repository security objects. ShutdownService resets the shared flags mbIsFirstInitialized,
 * mbFailedInInitialization and mbNeedSetOwner, so the next InitService runs the full start-up
 * again.
 */
using System;
using System.Collections;
using System.Diagnostics;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Data;
using PlasticPipe.Server;
using Codice.CM.Server.Cloud;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class RepositoryHandler : MarshalByRefObject,
        IChain, IRepositoryHandler, ICmService, ISOTLocator
    {
        /// <summary>
        /// Calls to this method are compiled only when the DONT_CREATE_REP symbol is defined;
        /// clearing the flag makes HasToCreateDefaultRep return false whatever the server
        /// configuration says.
        /// </summary>
        [Conditional("DONT_CREATE_REP")]
        void CheckCreateDefaultRep()
        {
            mbCreateDefaultRep = false;
        }

        #region remoting support

        /// <summary>
        /// Returning null gives this remoted object an infinite lease, so remoting never
        /// disconnects it for lease expiry.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #endregion

        #region IChain Members

        /// <summary>
        /// Only the first IRepositoryHandler destination is kept; later calls for the same
        /// interface are ignored, and other interface names are ignored too.
        /// </summary>
        void IChain.Chain(object dst, string interfaceName)
        {
            if ((interfaceName == "IRepositoryHandler") &&
                (mChained == null))
            {
                mChained = (IRepositoryHandler)dst;
            }
        }

        #endregion

        #region IRepositoryHandler Members

        bool IRepositoryHandler.CheckRepositoryExists(string repositoryName)
        {
            return RepositoryQueryFactory.Get().RepositoryExists(repositoryName);
        }

        /// <summary>
        /// Throws REP_ALREADY_EXISTS, naming the server of the existing repository, before any
        /// store or security work is done, so a duplicate name leaves no partial state.
        /// </summary>
        RepositoryInfo IRepositoryHandler.CreateRepository(string repositoryName)
        {
            CmAssert.CheckForEmptyStringParam(repositoryName);

            mLog.DebugFormat("Going to create repository {0}", repositoryName);

            if (((IRepositoryHandler)this).CheckRepositoryExists(repositoryName))
                throw new CmException("REP_ALREADY_EXISTS", 
                    repositoryName, 
                    ((IRepositoryHandler)this).GetRepositoryInfo(repositoryName).Server);

            // A name that is not a module name yields a null module and, through
            // GetParentRepositoryId, RepId.Invalid as the parent; a module name whose parent is
            // missing throws here, before anything is created.
            Module module = GetRepositoryModule(repositoryName);
            RepId parentRepositoryId = GetParentRepositoryId(module);
            SEID user = CmCallContext.Current.GetAuthor();

            RepositoryInfo repInfo = SecurityManager.SecurityFactory.
                    GetObjectCreator().
                        CreateSecuredRepository(
                            repositoryName, module, parentRepositoryId, user);

            if (!repInfo.Equals(RepId.Invalid))
            {
                InitializeRepository(repInfo.Id);
                // Runs after the repository is seeded; the server owner is set at most once per
                // service lifetime (see UpdateRepositoryServerOwner).
                UpdateRepositoryServerOwner(user);
            }

            SecurityManager.License.LicenseManagerFactory.Get().SetRepositoryUsageData(repInfo.Id);

            RepositoryStoreFactory.Get().RegisterNewRepository(
                repInfo, module, parentRepositoryId);

            ServerPartialUsage.RegisterNewRepository(repInfo.Id);

            Codice.Audit.Log.Write(
                Codice.Audit.EnumLogEntry.RepoChanged,
                repInfo.Id,
                "New repository: {0} ({1})", repInfo.Name, repInfo.Id);
            return repInfo;
        }

        /// <summary>
        /// The assert runs before the lookup, so RepId.Invalid is rejected without touching the
        /// store; an unknown id throws REP_NOT_FOUND before removal.
        /// </summary>
        void IRepositoryHandler.DeleteRepository(RepId repositoryId)
        {
            CmAssert.AssertFalse(repositoryId.Equals(RepId.Invalid));

            mLog.DebugFormat("Going to delete repository {0}", repositoryId);

            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(repositoryId);
            if (repInfo == null)
                throw new CmException("REP_NOT_FOUND", repositoryId);

            RepositoryStoreFactory.Get().RemoveRepository(repInfo.Id);

            Codice.Audit.Log.Write(
                Codice.Audit.EnumLogEntry.RepoDeleted,
                repositoryId,
                "Repository deleted: {0} ({1})", repInfo.Name, repositoryId);
        }

        void IRepositoryHandler.AddRepository(string repositoryDb, string repositoryName)
        {
            RepositoryStoreFactory.Get().AddRepositoryFromDb(repositoryDb, repositoryName);
            mLog.DebugFormat("Repository database {0} reconnected with name {1}", repositoryDb, repositoryName);
        }

        void IRepositoryHandler.RenameRepository(RepId repId, string newName)
        {
            // The info is read before renaming so the audit entry can record the old name next to
            // the new one.
            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(repId);
            RepositoryStoreFactory.Get().RenameRepository(repId, newName);

            Codice.Audit.Log.Write(
                Codice.Audit.EnumLogEntry.RepoChanged,
                repId,
                "Repository '{0}' renamed to '{1}' ({2})", repInfo.Name, newName, repId);
        }

        RepositoryInfo[] IRepositoryHandler.GetRepositoryList()
        {
            // Any failure is logged and turned into a null result rather than an exception, so
            // callers must handle null (SecuredRepositoryHandler maps it to an empty array).
            try
            {
                return RepositoryQueryFactory.Get().GetAllRepositories().ToArray();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in GetRepositoryList(): {0}\n{1}", ex.Message, ex.StackTrace);
                return null;
            }
        }

        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(RepId repositoryId)
        {
            mLog.Debug("RepositoryHandler.GetRepositoryInfo called!");
            // Unlike the name overload, an unknown id raises REP_NOT_FOUND instead of returning
            // null.
            CmAssert.AssertForNullParams(repositoryId);

            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(repositoryId);
            if (repInfo == null)
                throw new CmException("REP_NOT_FOUND", repositoryId);

            return repInfo;
        }

        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(string name)
        {
            CmAssert.CheckForEmptyStringParam(name);

            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfoByName(name);
            if (repInfo == null)
                throw new CmException("REP_NOT_FOUND", name);

            return repInfo;
        }

        RepositoryServerInfo IRepositoryHandler.GetRepositoryServerInfo()
        {
            RepositoryServerInfo serverInfo = new RepositoryServerInfo();
            serverInfo.ServerName = ServerSettings.Get().GetFullServer();
            serverInfo.Owner = SecurityManager.SecurityFactory.GetRepositoryServerOwner();

            return serverInfo;
        }

        IList IRepositoryHandler.CheckRepositoryServerDB()
        {
            return DataIntegrityFactory.Get().CheckRepositoryServer();
        }

        IList IRepositoryHandler.CheckRepositoryDB(RepId repId)
        {
            return DataIntegrityFactory.Get().CheckRepository(repId);
        }

        /// <summary>
        /// Commit and rollback go to the explicit transaction manager by id; this handler keeps no
        /// transaction state of its own.
        /// </summary>
        void IRepositoryHandler.RepCommitTransaction(Guid trId)
        {
            TransactionManager.Get().Explicit.Commit(trId);
        }

        void IRepositoryHandler.RepRollbackTransaction(Guid trId)
        {
            TransactionManager.Get().Explicit.Rollback(trId);
        }

        #endregion

        #region ICmService Members

        void ICmService.SetGarage(ServiceGarage garage)
        {
        }

        /// <summary>
        /// Synchronized locks on the instance, so concurrent InitService calls run one after the
        /// other and the flag checks below see settled values.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        void ICmService.InitService()
        {
            // Continues only on the first call after construction or shutdown, or when the
            // previous attempt failed; a call after a successful start returns at once.
            if (!mbIsFirstInitialized && !mbFailedInInitialization)
                return;

            mLog.Info("RepositoryHandler InitService");

            ServerStatus.Get().SetRepositoryHandlerAsBusy(true);

            // Cloud1, or a datalayer per call, makes every invoked method create a thread-local
            // datalayer before it runs and clean it up afterwards.
            if (ServerConf.Get().IsCloud1() || ServerConf.Get().UseNewDatalayerPerCall())
            {
                BeforeAfterInvokeMethod.SetBeforeInvokeMethodDelegate(
                    Datalayer.CreateAzureDatalayerForThisThread);
                BeforeAfterInvokeMethod.SetAfterInvokeMethodDelegate(
                    Datalayer.CleanupAzureDatalayerForThisThread);
            }

            mbIsFirstInitialized = false;
            mbFailedInInitialization = false;

            if (ServerConf.Get().IsCloud2())
            {
                LicenseData licenseData = SecurityManager.License.LicenseManagerFactory.Get().GetLicense();
                if (licenseData != null)
                {
                    // With unlimited users the limit becomes Int32.MaxValue; otherwise the license
                    // user count is used, for example 25 users gives a maximum of 25.
                    int maxUsers = licenseData.IsEnabled(Features.UnlimitedUsers) ?
                        Int32.MaxValue : licenseData.UserNumber;

                    ServerSettings.Get().SetMaxUserNumber(maxUsers);
                }
            }

            // Cloud1 and Cloud2 stop here: they register the locator and mark the handler
            // initialized without per-organization start-up or the usage tracker.
            if (ServerConf.Get().IsCloud1() || ServerConf.Get().IsCloud2())
            {
                SecurityManager.SecurityFactory.RegisterSotLocator(typeof(SOTRepository), this);

                ServerStatus.Get().SetRepositoryHandlerAsBusy(false);
                ServerStatus.Get().SetRepositoryHandlerAsInitialized();
                return;
            }

            UsageTracker usageTracker = new UsageTracker();

            // InitOrganization may change the call context, so the caller's context is captured
            // here and restored in the finally block.
            CmCallContext ctx = CmCallContext.Current.Get();

            try
            {
                OrganizationContext.ExecuteActionForAllOrganizations(
                    InitOrganization);

                // The flag was cleared above, so it is true only if an organization failed during
                // this pass; the locator is then not registered, the handler is not marked
                // initialized, and the next InitService call retries.
                if (mbFailedInInitialization)
                    return;

                SecurityManager.SecurityFactory.RegisterSotLocator(typeof(SOTRepository), this);
            }
            finally
            {
                CmCallContext.Current.Set(ctx);

                // The busy flag is cleared on every exit from the try, including the early return
                // after a failure.
                ServerStatus.Get().SetRepositoryHandlerAsBusy(false);
            }

            ServerStatus.Get().SetRepositoryHandlerAsInitialized();

            // TRACKER_FREQ is 12 × 60 × 60 × 1000 = 43,200,000 ms, so usage is tracked now and
            // then every 12 hours.
            ActivityScheduler.Get().RegisterActivityStartExecuteNow(usageTracker,
                TRACKER_FREQ, "Usage tracker");
        }

        void ICmService.ShutdownService()
        {
            // Returns when the service was never initialized, or was already shut down, since the
            // first-initialized flag is still true.
            if (mbIsFirstInitialized)
                return;

            mLog.Debug("RepHandler: Closing all connections");
            Datalayer.CloseAllConnections();
            mLog.Debug("RepHandler: All db connections closed");

            // Resetting these flags makes the next InitService redo the full start-up and lets the
            // next created repository set the server owner again.
            mbIsFirstInitialized = true;
            mbFailedInInitialization = false;
            mbNeedSetOwner = true;

            // Recently used changesets are saved only when one shared datalayer is used, matching
            // where PreloadRecentlyUsedChangesets loads them.
            if (!ServerConf.Get().IsCloud1() &&
                !ServerConf.Get().UseNewDatalayerPerCall())
            {
                mLog.Debug("Storing cached trees");
                Datalayer.SaveRecentlyUsedChangesets();
            }
        }

        /// <summary>
        /// Always returns false here; SecuredRepositoryHandler answers this call from the security
        /// factory instead.
        /// </summary>
        bool IRepositoryHandler.CheckConnection()
        {
            return false;
        }

        SEIDWorkingMode IRepositoryHandler.GetWorkingMode()
        {
            // The working mode is a fixed constant in this handler.
            return SEIDWorkingMode.NameWorkingMode;
        }

        /// <summary>
        /// Existence stands in for connectivity: a reachable repository is one the query factory
        /// finds by name.
        /// </summary>
        bool IRepositoryHandler.CheckConnection(string repName)
        {
            CmAssert.CheckForEmptyStringParam(repName);
            return ((IRepositoryHandler)this).CheckRepositoryExists(repName);
        }

        #endregion

        #region protected

        /// <summary>
        /// Runs once for each organization from InitService; an empty or null organization name
        /// stands for the server without organizations.
        /// </summary>
        public void InitOrganization(string organization)
        {
            // With a datalayer per call, this thread gets its own datalayer for the whole
            // organization start-up, released in the finally block.
            if (ServerConf.Get().UseNewDatalayerPerCall())
            {
                Datalayer.CreateAzureDatalayerForThisThread();
            }
            try
            {
                SecurityManager.License.LicenseManagerFactory.Get().GetLicense();

                // Usage data is recorded only when the repositories data was created by this call.
                if (CreateRepositoriesDataIfNeeded())
                {
                    SecurityManager.License.LicenseManagerFactory.Get().SetRepositoriesUsageData();
                }

                // A failed upgrade marks the pass as failed and stops this organization before
                // transactions are cleaned or ACLs loaded; with upgrades disabled this step is
                // skipped.
                if (!ServerConf.Get().IsDatabaseUpgradeDisabled() &&
                    !UpgradeManagerFactory.Get().UpgradeRepositories())
                {
                    mbFailedInInitialization = true;
                    return;
                }

                Datalayer.CleanIncompleteTransactions();

                SecurityManager.License.LicenseManagerFactory.Get().Init();

                // The default repository is considered only without an organization; unit-testing
                // runs skip creating it, and otherwise the repository list is loaded inside a
                // server transaction.
                if (string.IsNullOrEmpty(organization) && HasToCreateDefaultRep())
                {
                    if (!ServerConf.UnitTesting)
                        CreateDefaultRepository();
                }
                else
                {
                    ExecuteServerTransactedCall.Run(
                       DoLoadRepositoryList);
                }

                // ACLs and active users are loaded after the repository list step, since the ACL
                // loader walks the repository list.
                LoadRepositoryServerAcl();

                LoadAclsForAllRepositories();

                InitializeActiveInactiveUsers();

                Datalayer.PreloadRecentlyUsedChangesets();
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the call returns normally and
                // InitService sees the failure only through this flag.
                mbFailedInInitialization = true;

                if (string.IsNullOrEmpty(organization))
                {
                    mLog.ErrorFormat("Unable to initialize server backend: {0}{1}{2}",
                        ex.Message, Environment.NewLine, ex.StackTrace);
                }
                else
                {
                    mLog.ErrorFormat("Unable to initialize organization '{0}': {1}{2}{3}",
                        organization,
                        ex.Message, Environment.NewLine, ex.StackTrace);
                }
            }
            finally
            {
                if (ServerConf.Get().UseNewDatalayerPerCall())
                {
                    Datalayer.CleanupAzureDatalayerForThisThread();
                }
            }
        }

        SEID ISOTLocator.GetOwnerFromSOT(SOT sot)
        {
            // The SOT must be a SOTRepository, or the cast throws; an unknown repository yields a
            // null owner.
            RepositoryInfo info = RepositoryQueryFactory.Get().GetRepositoryInfo(((SOTRepository)sot).RepId);

            if (info != null)
            {
                return info.Owner;
            }

            return null;
        }

        #endregion

        #region private

        void LoadRepositoryServerAcl()
        {
            ExecuteServerTransactedCall.Run(
               DoLoadRepositoryServerAcl);
        }

        void LoadAclsForAllRepositories()
        {
            ExecuteServerTransactedCall.Run(
               DoLoadAclsForAllRepositories);
        }

        void InitializeActiveInactiveUsers()
        {
            ExecuteServerTransactedCall.Run(
                DoInitializeActiveInactiveUsers);
        }

        void DoInitializeActiveInactiveUsers()
        {
            SeidActivatorFactory.Get().InitializeFromAllRepositories();
        }

        /// <summary>
        /// Both the compile-time flag and the server configuration must allow it.
        /// </summary>
        bool HasToCreateDefaultRep()
        {
            if (!mbCreateDefaultRep)
                return false;

            return ServerConf.Get().CreateDefaultRep();
        }

        void CreateDefaultRepository()
        {
            // Checked again here, so calling this method directly still respects the setting.
            if (!HasToCreateDefaultRep())
                return;

            ExecuteServerTransactedCall.Run(
                DoCreateDefaultRepository);
        }

        bool CreateRepositoriesDataIfNeeded()
        {
            return RepositoryStoreFactory.Get().CreateRepositoriesData();
        }

        void DoLoadRepositoryList()
        {
            RepositoryQueryFactory.Get().GetAllRepositories();
        }

        void DoLoadRepositoryServerAcl()
        {
            DataQueryFactory.GetAclQuery().GetRepositoryServerAcl();
        }

        void DoLoadAclsForAllRepositories()
        {
            // Environment.TickCount is in milliseconds; the difference gives the elapsed time in
            // the final log line.
            int iStartTime = Environment.TickCount;
            RepositoryInfo[] repInfos = new RepositoryInfo[] { };
            int iSuccessful = 0;
            try
            {
                repInfos = ((IRepositoryHandler)this).GetRepositoryList();
                foreach (RepositoryInfo repInfo in repInfos)
                {
                    // Repositories whose names start with "__DELETED__" are skipped and not
                    // counted as loaded, so 10 repositories with 2 such names and no errors log
                    // "8/10".
                    if (repInfo.Name.StartsWith("__DELETED__"))
                        continue;

                    // One repository failing is logged and skipped so that the ACLs of the rest
                    // still load.
                    try
                    {
                        DataQueryFactory.GetAclQuery().LoadRepositoryAcls(repInfo.Id);
                        ++iSuccessful;
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat("Error trying to retrieve ACLs for repository {0} (repId:{1}). {2}", repInfo.Name, repInfo.Id, ex.Message);
                    }
                }
            }
            finally
            {
                mLog.InfoFormat("ACLs for {0}/{1} repositories loaded. {2} ms", iSuccessful, repInfos.Length, Environment.TickCount - iStartTime);
            }
        }

        void DoCreateDefaultRepository()
        {
            // A repository named "default" is created only when the server has no repositories at
            // all.
            if (((IRepositoryHandler)this).GetRepositoryList().Length == 0)
                ((IRepositoryHandler)this).CreateRepository("default");
        }

        /// <summary>
        /// Order matters: the root item id and the main branch id are both needed to create the
        /// root directory revision.
        /// </summary>
        void InitializeRepository(RepId repId)
        {
            long rootItemId = CreateRootItem(repId);
            long branchId = CreateMainBranch(repId).Id;

            CmAssert.AssertIsNotNull(branchId);
            CreateRootDirRevision(repId, rootItemId, branchId);
            CreateInternalLinkTypes(repId);
        }

        long CreateRootItem(RepId repId)
        {
            ItemInfo itemInfo = new ItemInfo();
            itemInfo.Type = EnumItemType.enRootDirectory;
            itemInfo.GUID = InternalGuids.RootItem;
            itemInfo.Comment = "/";
            itemInfo.Name = "/";
            itemInfo.Owner = CmCallContext.Current.GetAuthor();
            itemInfo.UtcTimeStamp = SystemDateTime.GetDateTime();

            return ItemHandler.DoCreateItem(repId, itemInfo);
        }

        BranchInfo CreateMainBranch(RepId repId)
        {
            return BranchHandler.CreateMainBranch(repId);
        }

        void CreateRootDirRevision(RepId repId, long rootItemId, long branchId)
        {
            ItemHandler.DoCreateRootRevision(repId, rootItemId, branchId);
        }

        /// <summary>
        /// Each link type is created with its fixed internal GUID.
        /// </summary>
        void CreateInternalLinkTypes(RepId repId)
        {
            // Create the internal (well known) link types
            CreateLinkType(repId, "merge", InternalGuids.MergeLink);
            CreateLinkType(repId, "cherrypick", InternalGuids.CherryPickLink);
            CreateLinkType(repId, "intervalcherrypick",
                InternalGuids.IntervalCherryPickLink);
            CreateLinkType(repId, "cherrypicksubtractive",
                InternalGuids.CherryPickSubtractiveLink);
            CreateLinkType(repId, "intervalcherrypicksubtractive",
                InternalGuids.IntervalCherryPickSubtractiveLink);
            CreateLinkType(repId, "interval", InternalGuids.IntervalLink);
        }

        void CreateLinkType(RepId repId, string name, Guid guid)
        {
            LinkHandler.DoCreateLink(repId, name, string.Empty, guid);
        }

        void UpdateRepositoryServerOwner(SEID user)
        {
            // The lock and flag make the owner check run once per service lifetime, even when
            // repositories are created concurrently.
            lock (mSyncSetOwner)
            {
                if (!mbNeedSetOwner)
                    return;

                IList repositories = RepositoryQueryFactory.Get().GetAllRepositories();
                // The server owner is set to the creating user only when the query returns no
                // repositories; otherwise the existing owner stays.
                if (repositories.Count == 0)
                {
                    SecurityManager.SecurityFactory.SetRepositoryServerOwner(user);
                }

                mbNeedSetOwner = false;
            }
        }

        /// <summary>
        /// Returns null for a plain repository name; a module name with an empty module part throws
        /// INVALID_MODULE_NAME.
        /// </summary>
        static Module GetRepositoryModule(string repositoryName)
        {
            if (!Module.IsModule(repositoryName))
                return null;

            Module module = Module.FromString(repositoryName);
            if (string.IsNullOrEmpty(module.ModuleName))
                throw new CmException("INVALID_MODULE_NAME", repositoryName);

            return module;
        }

        /// <summary>
        /// A null module means no parent, given as RepId.Invalid; a module whose parent repository
        /// lookup gives RepId.Invalid throws PARENT_REPOSITORY_DOES_NOT_EXIST.
        /// </summary>
        static RepId GetParentRepositoryId(Module module)
        {
            if (module == null)
                return RepId.Invalid;

            RepId parentRepositoryId = 
                RepositoryQueryFactory.Get().GetRepositoryId(module.GetParentRepo());
            if (RepId.Invalid.Equals(parentRepositoryId))
                throw new CmException("PARENT_REPOSITORY_DOES_NOT_EXIST");

            return parentRepositoryId;
        }

        #endregion

        #region data
        /// <summary>
        /// Cleared after the first repository creation and set again by ShutdownService.
        /// </summary>
        bool mbNeedSetOwner = true;
        object mSyncSetOwner = new object();
        /// <summary>
        /// Turned off only through CheckCreateDefaultRep.
        /// </summary>
        bool mbCreateDefaultRep = true;

        /// <summary>
        /// True until InitService gets past its first pass, and again after ShutdownService.
        /// </summary>
        bool mbIsFirstInitialized = true;
        IRepositoryHandler mChained;
        /// <summary>
        /// Set by InitOrganization on upgrade failure or exception; makes InitService skip
        /// registration and allows a retry.
        /// </summary>
        bool mbFailedInInitialization;

        static readonly ILog mLog = LogManager.GetLogger("RepositoryHandler");

        private const int TRACKER_FREQ = 12 * 60 * 60 * 1000;
        #endregion
    }
}
