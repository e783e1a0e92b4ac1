/*
 * Builds the table that maps protocol methods to server stubs. RegisterHandler turns a named
 * handler object into the stub for that interface and appends it. FindStub then scans the stubs in
 * registration order and returns the first one whose Handles accepts the method, or null when none
 * does.
 */
using System.Collections.Generic;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    public class StubList : ConnectionFromClient.IStubList
    {
        /// <summary>
        /// Unknown names are ignored. The handler is converted with as, so an object of the wrong
        /// type gives the stub a null handler instead of causing an exception here.
        /// </summary>
        public void RegisterHandler(string name, object handler)
        {
            switch (name)
            {
                case "RepositoryHandler":
                    mStubs.Add(new RepositoryHandlerStub(handler as IRepositoryHandler));
                    break;
                case "BranchHandler":
                    mStubs.Add(new BranchHandlerStub(handler as IBranchHandler));
                    break;
                case "TriggerHandler":
                    mStubs.Add(new TriggerHandlerStub(handler as ITriggerHandler));
                    break;
                case "LinkHandler":
                    mStubs.Add(new LinkHandlerStub(handler as ILinkHandler));
                    break;
                case "AttributeHandler":
                    mStubs.Add(new AttributeHandlerStub(handler as IAttributeHandler));
                    break;
                case "MarkerHandler":
                    mStubs.Add(new MarkerHandlerStub(handler as IMarkerHandler));
                    break;
                case "LockHandler":
                    mStubs.Add(new LockHandlerStub(handler as ILockHandler));
                    break;
                case "ReviewHandler":
                    mStubs.Add(new ReviewHandlerStub(handler as IReviewHandler));
                    break;
                case "ItemHandler":
                    mStubs.Add(new ItemHandlerStub(handler as IItemHandler));
                    break;
                case "InfoHandler":
                    mStubs.Add(new InfoHandlerStub(handler as IInfoHandler));
                    break;
                case "SecurityHandler":
                    mStubs.Add(new SecurityHandlerStub(handler as ISecurityHandler));
                    break;
                case "CacheHandler":
                    // Only this case skips registration when the handler is null, which leaves
                    // cache methods with no stub, so FindStub returns null for them.
                    if (handler == null)
                        break;
                    mStubs.Add(new CacheHandlerStub(handler as ICacheHandler));
                    break;
                case "ReplicationHandler":
                    mStubs.Add(new ReplicationHandlerStub(handler as IReplicationHandler));
                    break;
                case "ForwardHandler":
                    mStubs.Add(new ForwardHandlerStub(handler as IForwardHandler));
                    break;
            }
        }

        IStub ConnectionFromClient.IStubList.FindStub(PlasticMethods method)
        {
            // Linear scan in registration order; if two stubs accept the same method, the one
            // registered earlier wins.
            foreach (IStub stub in mStubs)
                if (stub.Handles(method))
                    return stub;

            return null;
        }

        /// <summary>
        /// Filled only by RegisterHandler; registering the same name twice adds a second stub.
        /// </summary>
        List<IStub> mStubs = new List<IStub>();
    }
}
