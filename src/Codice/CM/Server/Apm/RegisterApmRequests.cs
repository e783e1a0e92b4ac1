/*
 * Turns each finished server method call into an ApmRequestEntry queued in ApmEnqueuedData. The
 * constructor registers a callback with CallLog, so creating an instance starts capture at once.
 * The scheduler sets and clears a lock-guarded disabled flag through Disable and Enable while
 * uploads are failing, and the callback drops calls while the flag is set. Only authenticated
 * calls that carry a user name are recorded.
 */
using System;

using PlasticPipe.Server;

namespace Codice.CM.Server.Apm
{
    public class RegisterApmRequests
    {
        public RegisterApmRequests(
            string serverName,
            string nodeName,
            ApmEnqueuedData apmEnqueuedData)
        {
            mServerName = serverName;
            mNodeName = nodeName;
            mApmEnqueuedData = apmEnqueuedData;

            // Registration happens in the constructor and nothing here unregisters it, so the
            // instance keeps receiving calls for as long as CallLog holds the delegate.
            CallLog.RegisterMethodCallTelemetryClient(EndMethodCallDelegate);
        }

        internal void Disable()
        {
            // The argument is the disabled flag, so Disable passes true and Enable passes false.
            SetEnablement(true);
        }

        internal void Enable()
        {
            SetEnablement(false);
        }

        void EndMethodCallDelegate(
            PlasticMethodCall methodCall,
            long conn,
            string protocol,
            long recvBytes,
            long recvTime,
            long sentBytes,
            long sendTime,
            long processMessageTime,
            long queuedTime)
        {
            // This is checked first, so no entry is built for any call while disabled.
            if (IsDisabled())
                return;

            // one side communication module calls
            if (!methodCall.IsAuthenticatedCall ||
                string.IsNullOrEmpty(methodCall.UserName))
                return;

            // Counts and times are copied as given, cast to ulong. For tube calls the ip field
            // holds the literal "tube" instead of a client address.
            ApmRequestEntry entry = new ApmRequestEntry
            {
                server = mServerName,
                node = mNodeName,
                method = CallLog.MethodNameToString(methodCall.Name),
                timestamp = DateTime.UtcNow,
                recvb = (ulong)recvBytes,
                recvt = (ulong)recvTime,
                sentb = (ulong)sentBytes,
                sentt = (ulong)sendTime,
                proct = (ulong)processMessageTime,
                user = GetUser(methodCall),
                ip = ((methodCall.IsTubeCall) ?
                        "tube" :
                        methodCall.ClientAddress),
                proto = protocol,
                ssl = methodCall.IsSslCall,
                retried = methodCall.IsMethodRetry,
                aborted = methodCall.AbortedClientConnectionClosed,
            };

            // The entry stays queued until the scheduler's next flush and upload.
            mApmEnqueuedData.AddRequest(entry);
        }

        /// <summary>
        /// The lock makes the flag change from the scheduler thread visible to the threads running
        /// the callback.
        /// </summary>
        void SetEnablement(bool value)
        {
            lock (mLock)
            {
                mIsDisabled = value;
            }
        }

        bool IsDisabled()
        {
            lock (mLock)
            {
                return mIsDisabled;
            }
        }

        static string GetUser(PlasticMethodCall methodCall)
        {
            string userName = methodCall.UserName;

            // Without an organization only the user name is kept. Otherwise the result is
            // organization, colon, user, for example org1:user1.
            if (string.IsNullOrEmpty(methodCall.Organization))
                return userName;

            return methodCall.Organization + SEP + userName;
        }

        public void NewRequestForTestingPurposes(
            PlasticMethodCall methodCall,
            long conn,
            string protocol,
            long recvBytes,
            long recvTime,
            long sentBytes,
            long sendTime,
            long processMessageTime,
            long queuedTime)
        {
            // This runs the same path as real calls, including the disabled check and the
            // authentication filter.
            EndMethodCallDelegate(
                methodCall,
                conn,
                protocol,
                recvBytes,
                recvTime,
                sentBytes,
                sendTime,
                processMessageTime,
                queuedTime);
        }

        readonly ApmEnqueuedData mApmEnqueuedData;
        readonly string mNodeName;
        readonly string mServerName;

        object mLock = new object();
        /// <summary>
        /// The flag starts false, so capture is on from construction.
        /// </summary>
        bool mIsDisabled;

        const string SEP = ":";
    }
}
