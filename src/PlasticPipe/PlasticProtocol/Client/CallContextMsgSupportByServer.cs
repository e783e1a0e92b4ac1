/*
 * Caches, per server endpoint, which message versions that server has been recorded as supporting:
 * one byte per ChangeInCallContext message type, plus one byte for the call context message
 * itself. Servers are keyed by the string host:port, so two PlasticServer objects with the same
 * host and port share one entry. All four interface methods take the same lock, so threads can
 * read and record versions concurrently. A getter returns false with version 0 until the matching
 * setter has run for that server.
 */
using System.Collections.Generic;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client
{
    public class CallContextMsgSupportByServer : ClientTransport.ICallCtxMsgVersionSupportedByServer
    {
        public CallContextMsgSupportByServer()
        {
        }

        /// <summary>
        /// Returns false both when the server has no entry yet and when it has one without this
        /// message type; version is 0 in either case.
        /// </summary>
        bool ClientTransport.ICallCtxMsgVersionSupportedByServer.GetChgMsgSupportedVersion(
            PlasticServer server, ChangeInCallContext msgType, out byte version)
        {
            lock (mLock)
            { 
                version = 0;

                if (!mChangeMsgSupportedVersions.TryGetValue(
                    GetKey(server), out Dictionary<ChangeInCallContext, byte> serverMsgSnapshot))
                {
                    return false;
                }

                if (!serverMsgSnapshot.TryGetValue(msgType, out version))
                {
                    return false;
                }

                return true;
            }
        }

        void ClientTransport.ICallCtxMsgVersionSupportedByServer.SetChgMsgSupportedVersion(
            PlasticServer server, ChangeInCallContext msgType, byte version)
        {
            lock (mLock)
            {
                // The inner dictionary for a server is created on the first set for it; later
                // calls overwrite the byte for a type, so the last recorded version wins.
                if (!mChangeMsgSupportedVersions.TryGetValue(
                    GetKey(server), out Dictionary<ChangeInCallContext, byte> serverMsgSnapshot))
                {
                    serverMsgSnapshot = new Dictionary<ChangeInCallContext, byte>();
                    mChangeMsgSupportedVersions.Add(GetKey(server), serverMsgSnapshot);
                }

                serverMsgSnapshot[msgType] = version;
            }
        }

        bool ClientTransport.ICallCtxMsgVersionSupportedByServer.GetCallContextMsgSupportedVersion(
            PlasticServer server, out byte version)
        {
            lock (mLock)
            {
                if (mCallContextSupportedVersions.TryGetValue(GetKey(server), out version))
                {
                    return true;
                }
                version = 0;
                return false;
            }
        }

        void ClientTransport.ICallCtxMsgVersionSupportedByServer.SetCallContextMsgSupportedVersion(
            PlasticServer server, byte version)
        {
            lock (mLock)
            {
                mCallContextSupportedVersions[GetKey(server)] = version;
            }
        }

        /// <summary>
        /// For host srv and port 8087 the key is srv:8087.
        /// </summary>
        private static string GetKey(PlasticServer server)
        {
            return server.Host + ":" + server.Port;
        }

        private Dictionary<string, Dictionary<ChangeInCallContext, byte>> mChangeMsgSupportedVersions
            = new Dictionary<string, Dictionary<ChangeInCallContext, byte>>();

        private Dictionary<string, byte>  mCallContextSupportedVersions
            = new Dictionary<string, byte>();

        private object mLock = new object();
    }
}
