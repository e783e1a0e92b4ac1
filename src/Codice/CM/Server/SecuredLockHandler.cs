/*
 * Forwards every ILockHandler and ICmService call to the handler supplied through Chain, adding no
 * checks of its own. When nothing has been chained, Lock and UnLock do nothing, ListLocks returns
 * null and the service calls are skipped. Service calls are also skipped when the chained object
 * is not an ICmService.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;

namespace Codice.CM.Server
{
    public class SecuredLockHandler : System.MarshalByRefObject, IChain, ICmService, ILockHandler
    {
        #region IChain Members
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Only the first object offered under the ILockHandler name is kept. A dst that does not
        /// implement ILockHandler throws InvalidCastException here.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "ILockHandler" && mChained == null)
                mChained = (ILockHandler)dst;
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

        #region ILockHandler Members

        public void Lock(Codice.CM.Common.LockItem[] locks, string wkName)
        {
            if (mChained != null)
                mChained.Lock(locks, wkName);
        }

        public void UnLock(Codice.CM.Common.LockItem[] locks)
        {
            if (mChained != null)
                mChained.UnLock(locks);
        }

        public System.Collections.Generic.IList<Codice.CM.Common.LockInfo> ListLocks()
        {
            if (mChained != null)
                return mChained.ListLocks();
            return null;
        }

        #endregion

        ILockHandler mChained = null;
    }
}
