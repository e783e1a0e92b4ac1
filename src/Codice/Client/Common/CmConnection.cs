/*
 * Hands out one shared connection object whose getters return handler interfaces for a server. No
 * handler is built here: each getter looks up an object stored earlier under that interface type
 * through RegisterExternalHandler. If nothing was registered, the getter returns null, because
 * casting null to the interface succeeds. The server name is passed along but plays no part in the
 * lookup. BeginNonTransactionCall hands back the current call context, and EndNonTransactionCall
 * takes it back and does nothing with it.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.Common
{
    internal class CmConnection
    {
        private static CmConnection mInstance = null;

        
        /// <summary>
        /// Uses Dictionary.Add, so registering a second handler for a type that is already present
        /// throws ArgumentException instead of replacing the first one.
        /// </summary>
        public void RegisterExternalHandler(Type type, object handler)
        {
            mExternalHandlers.Add(type, handler);
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call,
        /// so all callers share one handler table.
        /// </summary>
        public static CmConnection Get()
        {
            if (mInstance == null)
            {
                 if (mInstance == null)
                    mInstance = new CmConnection();
            }
            return mInstance;
        }

        /// <summary>
        /// Keyed by the interface Type that the getters ask for. Each value must implement that
        /// interface, or the cast in the matching getter throws InvalidCastException.
        /// </summary>
        Dictionary<Type, object> mExternalHandlers = new Dictionary<Type, object>();

        public IItemHandler GetItemHandler(string server)
        {
            return (IItemHandler)CreateProxyToRemoteObject(typeof(IItemHandler), server);
        }

        public IInfoHandler GetInfoHandler(string server)
        {
            return (IInfoHandler)CreateProxyToRemoteObject(typeof(IInfoHandler), server);
        }

        public ITriggerHandler GetTriggerHandler(string server)
        {
            return (ITriggerHandler)CreateProxyToRemoteObject(typeof(ITriggerHandler), server);
        }

        public IBranchHandler GetBranchHandler(string server)
        {
            return (IBranchHandler)CreateProxyToRemoteObject(typeof(IBranchHandler), server);
        }

        public IMarkerHandler GetMarkerHandler(string server)
        {
            return (IMarkerHandler)CreateProxyToRemoteObject(typeof(IMarkerHandler), server);
        }

        public IAttributeHandler GetAttributeHandler(string server)
        {
            return (IAttributeHandler)CreateProxyToRemoteObject(typeof(IAttributeHandler), server);
        }

        public IReplicationHandler GetReplicationHandler(string server)
        {
            return (IReplicationHandler)CreateProxyToRemoteObject(typeof(IReplicationHandler), server);
        }

        public IRepositoryHandler GetRepositoryHandler(string server)
        {
            return (IRepositoryHandler)CreateProxyToRemoteObject(typeof(IRepositoryHandler), server);
        }

        public ISecurityHandler GetSecurityHandler(string server)
        {
            return (ISecurityHandler)CreateProxyToRemoteObject(typeof(ISecurityHandler), server);
        }

        public ILinkHandler GetLinkHandler(string server)
        {
            return (ILinkHandler)CreateProxyToRemoteObject(typeof(ILinkHandler), server);
        }

        public IReviewHandler GetReviewHandler(string server)
        {
            return (IReviewHandler)CreateProxyToRemoteObject(typeof(IReviewHandler), server);
        }

        public ILockHandler GetLockHandler(string server)
        {
          return (ILockHandler)CreateProxyToRemoteObject(typeof(ILockHandler), server);
        }

        public CmCallContext BeginNonTransactionCall()
        {
            return CmCallContext.Current.Get();
        }

        public void EndNonTransactionCall(CmCallContext contextBackup)
        {
        }

        /// <summary>
        /// servername is ignored. The result is the object registered for intf, or null when none
        /// was registered.
        /// </summary>
        object CreateProxyToRemoteObject(System.Type intf, string servername)
        {
            object o;
            if (mExternalHandlers.TryGetValue(intf, out o))
            {
                return o;
            }
            return null;
        }
    }
}
