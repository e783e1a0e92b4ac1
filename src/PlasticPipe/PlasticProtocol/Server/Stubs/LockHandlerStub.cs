/*
 * Serves lock operations for remote callers: locking, unlocking and listing locks. ProcessMessage
 * turns a method code from Lock through ListLocks into one private method. That method reads the
 * request, calls finished.Notify(), calls the ILockHandler and returns either a VoidMessage or the
 * lock list.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class LockHandlerStub : IStub
    {
        internal LockHandlerStub(ILockHandler handler)
        {
            mLockHandler = handler;

            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.Lock;
            mMethodRange.End = PlasticMethods.ListLocks;
        }

        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Returns null for any code that matches none of the three cases, even if Handles accepted
        /// it.
        /// </summary>
        public INetworkMessage ProcessMessage(PlasticMethods method, PlasticBinaryReader reader, IStubReadFinished finished)
        {
            switch(method)
            {
                case PlasticMethods.Lock:
                    return Lock(reader, finished);
                case PlasticMethods.Unlock:
                    return Unlock(reader, finished);
                case PlasticMethods.ListLocks:
                    return ListLocks(reader, finished);
            }

            return null;
        }

        private INetworkMessage Lock(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            LockMessage message = new LockMessage();
            message.Deserialize(reader);

            finished.Notify();

            // The locks and the workspace name both come from the request, and the handler's work
            // produces no reply data.
            mLockHandler.Lock(message.Locks, message.WkName);

            return new VoidMessage();            
        }
        
        private INetworkMessage Unlock(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UnlockMessage message = new UnlockMessage();
            message.Deserialize(reader);

            finished.Notify();

            // Unlocking needs only the lock list, with no workspace name.
            mLockHandler.UnLock(message.Locks);

            return new VoidMessage();
        }

        private INetworkMessage ListLocks(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The request has no arguments, but an empty VoidMessage is still read so the request
            // goes through the same read-then-notify order as the others.
            VoidMessage message = new VoidMessage();
            message.Deserialize(reader);

            finished.Notify();

            IList<LockInfo> result = mLockHandler.ListLocks();

            // The handler's IList is passed through as it is.
            LocksListResponseMessage response = new LocksListResponseMessage();
            response.Locks = result;
            return response;
        }

        private MethodRange mMethodRange;
        private ILockHandler mLockHandler;
    }
}
