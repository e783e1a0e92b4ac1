/*
 * Holds one handler per service interface and wires them up one call at a time: each Chain call
 * offers an object under an interface name, and it fills the matching field only while that field
 * is still empty. After chaining, InitService and ShutdownService forward to every set handler. An
 * initialized flag keeps each from running twice in a row, and shutdown also stops the transaction
 * manager at the end. The fields are protected, so derived classes call the handlers directly.
 */
using System;

using Codice.CM.Interfaces;

namespace Codice.CM.Server
{
    public class BaseInterceptor : MarshalByRefObject, IChain,  ICmService
    {
        /// <summary>
        /// A null lease from InitializeLifetimeService makes a .NET Remoting object live as long as
        /// its application domain instead of expiring.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Each call tests interfaceName against every handler name; an unknown name changes
        /// nothing, and a second object for an interface already filled is ignored, so the first
        /// one chained wins.
        /// </summary>
        public void Chain(object dst,
            string interfaceName)
        {
            mSecurityHandler = (ISecurityHandler)Check(mSecurityHandler, "ISecurityHandler", interfaceName, dst);
            mItemHandler = (IItemHandler)Check(mItemHandler, "IItemHandler", interfaceName, dst);
            mRepHandler = (IRepositoryHandler)Check(mRepHandler, "IRepositoryHandler", interfaceName, dst);
            mAttributeHandler = (IAttributeHandler)Check(mAttributeHandler, "IAttributeHandler", interfaceName, dst);
            mBranchHandler = (IBranchHandler)Check(mBranchHandler, "IBranchHandler", interfaceName, dst);
            mMarkerHandler = (IMarkerHandler)Check(mMarkerHandler, "IMarkerHandler", interfaceName, dst);
            mLinkHandler = (ILinkHandler)Check(mLinkHandler, "ILinkHandler", interfaceName, dst);
            mReplicationHandler = (IReplicationHandler)Check(mReplicationHandler, "IReplicationHandler", interfaceName, dst);
            mInfoHandler = (IInfoHandler)Check(mInfoHandler, "IInfoHandler", interfaceName, dst);
            mTriggerHandler = (ITriggerHandler)Check(mTriggerHandler, "ITriggerHandler", interfaceName, dst);
            mReviewHandler = (IReviewHandler)Check(mReviewHandler, "IReviewHandler", interfaceName, dst);
            mLockHandler = (ILockHandler)Check(mLockHandler, "ILockHandler", interfaceName, dst);
            mForwardHandler = (IForwardHandler)Check(mForwardHandler, "IForwardHandler", interfaceName, dst);
        }

        public void SetGarage(ServiceGarage garage)
        {
            mGarage = garage;
        }

        public void InitService()
        {
            // The flag is set before any handler runs, so a repeated call returns at once; if a
            // handler throws, the remaining handlers stay uninitialized while the flag stays set.
            if (mbIsInitialized)
                return;

            mbIsInitialized = true;

            // The cast throws for a non-null handler that does not implement ICmService; a null
            // field casts to null and is skipped. Security starts first here, while
            // ShutdownService stops it after the link handler.
            InitService((ICmService)mSecurityHandler);
            InitService((ICmService)mRepHandler);
            InitService((ICmService)mItemHandler);
            InitService((ICmService)mAttributeHandler);
            InitService((ICmService)mBranchHandler);
            InitService((ICmService)mMarkerHandler);
            InitService((ICmService)mLinkHandler);
            InitService((ICmService)mReplicationHandler);
            InitService((ICmService)mInfoHandler);
            InitService((ICmService)mTriggerHandler);
            InitService((ICmService)mReviewHandler);
            InitService((ICmService)mLockHandler);
        }

        public virtual void ShutdownService()
        {
            if (!mbIsInitialized)
                return;

            mbIsInitialized = false;

            ShutdownService((ICmService)mRepHandler);
            ShutdownService((ICmService)mItemHandler);
            ShutdownService((ICmService)mAttributeHandler);
            ShutdownService((ICmService)mBranchHandler);
            ShutdownService((ICmService)mMarkerHandler);
            ShutdownService((ICmService)mLinkHandler);
            ShutdownService((ICmService)mSecurityHandler);
            ShutdownService((ICmService)mReplicationHandler);
            ShutdownService((ICmService)mInfoHandler);
            ShutdownService((ICmService)mTriggerHandler);
            ShutdownService((ICmService)mReviewHandler);
            ShutdownService((ICmService)mLockHandler);

            // Runs after all handlers have been shut down, and only when InitService ran before.
            TransactionManager.Get().Shutdown();
        }

        /// <summary>
        /// Example: with obj null and both names "IItemHandler", it returns dst; any other
        /// combination returns obj unchanged.
        /// </summary>
        object Check(object obj,
            string WantedInterfaceName,
            string interfaceName,
            object dst)
        {
            if (interfaceName == WantedInterfaceName &&
                obj == null)
                return dst;

            return obj;
        }

        void InitService(ICmService srv)
        {
            if (srv == null)
                return;

            srv.InitService();
        }

        void ShutdownService(ICmService srv)
        {
            if (srv == null)
                return;

            srv.ShutdownService();
        }

        protected ServiceGarage mGarage;
        protected Interfaces.IItemHandler mItemHandler;
        protected Interfaces.IRepositoryHandler mRepHandler;
        protected Interfaces.IAttributeHandler mAttributeHandler;
        protected Interfaces.IBranchHandler mBranchHandler;
        protected Interfaces.IMarkerHandler mMarkerHandler;
        protected Interfaces.ILinkHandler mLinkHandler;
        protected Interfaces.ISecurityHandler mSecurityHandler;
        protected Interfaces.IReplicationHandler mReplicationHandler;
        protected Interfaces.IInfoHandler mInfoHandler;
        protected Interfaces.ITriggerHandler mTriggerHandler;
        protected Interfaces.IReviewHandler mReviewHandler;
        protected Interfaces.ILockHandler mLockHandler;
        protected Interfaces.IForwardHandler mForwardHandler;

        bool mbIsInitialized;
    }
}
