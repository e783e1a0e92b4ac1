/*
 * Remoting service facade for item locking. It forwards Lock, ListLocks and UnLock to the manager
 * held by LockManagerFactory. InitService must run first: it gives LocksStorage its organization
 * id source and lets the factory pick a local or multi-instance manager. Until then, or until
 * SetLockManager is called, the factory has no manager.
 */
using System;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.CM.Server
{
    public class LockHandler : MarshalByRefObject, IChain, ICmService, ILockHandler
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "ILockHandler" && mChained == null)
            {
                mChained = (ILockHandler)dst;
            }
        }

        /// <summary>
        /// Synchronized, and the flag turns repeat calls into no-ops. ShutdownService only clears
        /// the flag, so a later InitService runs setup again, and the factory keeps the manager it
        /// already has.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mbIsInitialized)
                return;

            LocksStorage.Initialize(Organizations.GetIfConfigured());
            LockManagerFactory.Initialize();

            mbIsInitialized = true;
        }

        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        public void SetGarage(ServiceGarage garage)
        {
        }

        public void Lock(LockItem[] locks, string wkName)
        {
            LockManagerFactory.GetLockManager().Lock(locks, wkName);
        }

        public System.Collections.Generic.IList<LockInfo> ListLocks()
        {
            return LockManagerFactory.GetLockManager().ListLocks();
        }

        public void UnLock(LockItem[] locks)
        {
            LockManagerFactory.GetLockManager().UnLock(locks);
        }

        private bool mbIsInitialized = false;

        private ILockHandler mChained = null;
    }
}
