/*
 * Registry of the server's services behind a lazily created instance. RegisterServices uses
 * LoaderConfig to pick objects from a name-to-object map. Public services are stored by name along
 * with an object exposed over remoting, and internal services are kept in a separate table looked
 * up by name. InitServices and ShutdownServices walk the public services in registration order.
 * Web socket and DevOps services are plain references set by their Init methods, and
 * multi-instance support is built lazily only when the server configuration enables it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.Remoting;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server.WebSockets;
using Codice.CM.Server.Devops;

namespace Codice.CM.Server
{
    public class ServiceGarage
    {
        public static ServiceGarage Get()
        {
            if (mInstance == null)
                mInstance = new ServiceGarage();

            return mInstance;
        }

        /// <summary>
        /// Goes through Get(), so when there is no instance one is created first. Afterwards the
        /// next Get() returns a new, empty garage.
        /// </summary>
        public static void Shutdown()
        {
            int lStarted = Environment.TickCount;

            Get().ShutdownServices();
            mInstance = null;

            mLog.DebugFormat("Service garage finished in {0} ms",
                Environment.TickCount - lStarted);
        }

        public void SetServiceGarage(Dictionary<string, ICmService> objects)
        {
            // Gives every non-null service a back-reference to this garage; null entries in the
            // map are skipped.
            foreach (string lObjectName in objects.Keys)
            {
                ICmService lService = objects[lObjectName];

                if (lService == null)
                    continue;

                lService.SetGarage(this);
            }
        }

        public void RegisterServices(
            LoaderConfig config,
            Dictionary<string, ICmService> objects)
        {
            // Each ObjectName must be a key in objects. Otherwise the Dictionary indexer throws
            // KeyNotFoundException and registration stops part way.
            foreach(ServiceConfig lService in config.Services)
            {
                RegisterService(objects[lService.ObjectName], lService.ServiceName);
            }

            foreach(ServiceConfig lService in config.InternalServices)
            {
                RegisterInternalService(objects[lService.ObjectName], lService.ServiceName);
            }
        }

        public void InitServices()
        {
            mLog.Info("Going to init services");

            // mServiceNames keeps registration order, which Dictionary enumeration does not
            // promise, so services start in the order they were registered.
            foreach(string lServiceName in mServiceNames)
            {
                ICmService lService = mServices[lServiceName];
                
                if (lService == null)
                    continue;

                int lStarted = Environment.TickCount;

                lService.InitService();

                mLog.InfoFormat("{0} started. {1} ms", lServiceName, 
                    Environment.TickCount - lStarted);
            }
        }

        public void InitMultiInstanceForwarding(int port)
        {
           GetMultiInstanceRunningInstances().RegisterCurrentInstance(port);
        }

        public IWebSocketTriggerService GetWebSocketTriggerService()
        {
            return mPlasticWebSocketTriggerService;
        }

        public IWebSocketRestAPIService GetWebSocketRestAPIService()
        {
            return mPlasticWebSocketRestAPIService;
        }

        public IDevopsPlugService GetDevopsPlugService()
        {
            return mDevopsPlugService;
        }

        public IDevopsMergebotService GetDevopsMergebotService()
        {
            return mDevopsMergebotService;
        }

        public Dictionary<string, ICmService> GetServices()
        {
            return mServices;
        }

        public object FindExternalService(string serviceName)
        {
            ICmService lService;
            if (mServices.TryGetValue(serviceName, out lService))
                return lService;

            return null;
        }

        /// <summary>
        /// The Hashtable indexer returns null for an unknown name, so this returns null rather than
        /// throwing, as FindExternalService does for public services.
        /// </summary>
        public object FindService(string serviceName)
        {
            object lService = mInternalServices[serviceName];

            return lService;
        }

        public List<MarshalByRefObject> GetRemotingServices()
        {
            // Returns a new list, so callers can change it without touching the registry. The
            // by-name variant below returns the live dictionary.
            return new List<MarshalByRefObject>(mRemotingServices.Values);
        }

        public Dictionary<string, MarshalByRefObject> GetRemotingServicesByName()
        {
            return mRemotingServices;
        }

        /// <summary>
        /// An iterator: nothing runs until the caller enumerates. Each step resolves one other
        /// instance URL into a remote ForwardHandler proxy. With no multi-instance setup the
        /// sequence is empty.
        /// </summary>
        public IEnumerable<IForwardHandler> GetForwardServiceFromOtherIntances()
        {
            MultiInstanceRunningInstances lInstances = GetMultiInstanceRunningInstances();

            List<string> lUris = lInstances != null ?
                lInstances.GetOtherAvailableServerInstanceUrls() :
                new List<string>(0);

            foreach (string lUri in lUris)
            {
                object lRemoteService = ServiceLocator.GetRemoteService(
                    ServiceLocator.GetBuildPlasticServer().FromString(lUri),
                    typeof(IForwardHandler), "ForwardHandler");

                yield return (IForwardHandler)lRemoteService;
            }
        }

        public int GetRunningInstances()
        {
            MultiInstanceRunningInstances lInstances = GetMultiInstanceRunningInstances();

            if (lInstances != null)
                return lInstances.GetRunningInstances();

            // A single-instance server counts itself as one running instance.
            return 1;
        }

        public void InitWebSocketTriggerService(IWebSocketTriggerService webSocketService)
        {
            mPlasticWebSocketTriggerService = webSocketService;
        }

        public void InitWebSocketRestAPIService(IWebSocketRestAPIService webSocketService)
        {
            mPlasticWebSocketRestAPIService = webSocketService;
        }

        internal void InitDevopsPlugService(IDevopsPlugService devopsPlugService)
        {
            mDevopsPlugService = devopsPlugService;
        }

        internal void InitDevopsMergebotService(IDevopsMergebotService devopsMergebotService)
        {
            mDevopsMergebotService = devopsMergebotService;
        }

        void ShutdownServices()
        {
            // Services shut down in the same registration order InitServices uses. Then the caches
            // of every organization are cleared, and finally, on a multi-instance server, this
            // instance is unregistered.
            foreach (string lServiceName in mServiceNames)
            {
                ICmService lService = mServices[lServiceName];

                if (lService == null)
                    continue;

                ShutdownService(lService);
            }

            CacheManager.ClearAllOrganizations();

            MultiInstanceRunningInstances lInstances = GetMultiInstanceRunningInstances();

            if (lInstances == null)
                return;

            lInstances.UnregisterCurrentInstance();
        }

        void ShutdownService(ICmService service)
        {
            service.ShutdownService();
        }

        void RegisterService(ICmService service, string serviceName)
        {
            // A name already registered is ignored, so the first registration wins. The check
            // keeps mServiceNames, mServices and mRemotingServices in step.
            if (mServices.ContainsKey(serviceName))
                return;

            mServiceNames.Add(serviceName);

            mServices.Add(serviceName, service);

            object lService = service;

            // A cloneable service is exposed over remoting as its clone, while mServices keeps the
            // original. Either way the exposed object must be a MarshalByRefObject, or the cast
            // throws InvalidCastException.
            if (lService is ICloneable)
                lService = ((ICloneable)lService).Clone();

            mRemotingServices.Add(serviceName, (MarshalByRefObject)lService);
        }

        void RegisterInternalService(object service, string serviceName)
        {
            if (mInternalServices.Contains(serviceName))
                return;

            mInternalServices.Add(serviceName, service);
        }

        MultiInstanceRunningInstances GetMultiInstanceRunningInstances()
        {
            // Built at most once under the lock. When the configuration says the server is not
            // multi-instance, nothing is cached and null is returned, so the setting is checked
            // again on each call.
            lock (mSyncLock)
            {
                if (mMultiInstanceRunningInstances != null)
                    return mMultiInstanceRunningInstances;

                if (!ServerConf.Get().IsMultiInstanceServer())
                    return null;

                mMultiInstanceRunningInstances = MultiInstanceRunningInstances.Build();
                return mMultiInstanceRunningInstances;
            }
        }

        Dictionary<string, ICmService> mServices =
            new Dictionary<string, ICmService>();

        List<string> mServiceNames = new List<string>();

        Dictionary<string, MarshalByRefObject> mRemotingServices =
            new Dictionary<string, MarshalByRefObject>();

        Hashtable mInternalServices = new Hashtable();

        IWebSocketTriggerService mPlasticWebSocketTriggerService;
        IWebSocketRestAPIService mPlasticWebSocketRestAPIService;
        IDevopsPlugService mDevopsPlugService;
        IDevopsMergebotService mDevopsMergebotService;

        volatile MultiInstanceRunningInstances mMultiInstanceRunningInstances;

        readonly object mSyncLock = new object();

        static ServiceGarage mInstance;

        static readonly ILog mLog = LogManager.GetLogger("ServiceGarage");
    }
}
