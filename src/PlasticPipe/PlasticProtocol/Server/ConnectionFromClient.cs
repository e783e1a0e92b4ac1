/*
 * Serves one client connection of the binary server protocol. The connection registers itself in
 * ConnectionFromClientList and asks NetworkThread to arm a socket receive. When that receive
 * completes, MessageReceivedAsync either closes the connection or queues ProcessMethodCall on the
 * worker pool. ProcessMethodCall handles one request at a time under a lock. On the first request
 * it can run TLS authentication, stack a buffered stream and negotiate capabilities, and it reads
 * the call context only once per connection. For each request it dispatches to a stub, writes the
 * response or an error, and records per-request traffic and timing. ReadFinished rearms the
 * receive as soon as the stub has read its arguments. Testing entry points run the same path
 * synchronously without a socket.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Security.Authentication;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils.Buffers;
using PlasticPipe.Server;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.PlasticProtocol.Messages;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.PlasticProtocol.Server
{
    /// <summary>
    /// Implements three interfaces: the connection list can report on and close it, NetworkThread
    /// can arm its receive, and WorkerThreadPool can identify it and check that it is alive.
    /// </summary>
    public class ConnectionFromClient :
        ConnectionFromClientList.IConnection,
        NetworkThread.IConnectionFromClient,
        WorkerThreadPool.IConnectionFromClient
    {
        /// <summary>
        /// Maps a method code to its handler; FindStub below turns a null result into
        /// MethodNotFoundException.
        /// </summary>
        public interface IStubList
        {
            IStub FindStub(PlasticMethods method);
        }

        /// <summary>
        /// Testing entry points compare against this stream. Reader, writer and negotiation state
        /// are rebuilt only when a different stream is passed.
        /// </summary>
        Stream mPreviousTestStream = null;
        /// <summary>
        /// The same array is handed to every BeginReceive on this connection.
        /// </summary>
        byte[] mSmallBuffer = new byte[256];
        /// <summary>
        /// Set by FinishConn. Later calls return early, and a receive completing after close queues
        /// no work.
        /// </summary>
        bool mbIsFinished = false;

        /// <summary>
        /// Shared by all socketless connections and incremented with Interlocked, so concurrent
        /// test connections get distinct ids.
        /// </summary>
        static int mTestingConnectionCount = 0;

        /// <summary>
        /// Appears in every log line as "conn N"; taken from the socket, or from the test counter
        /// when there is no socket.
        /// </summary>
        long mConnectionId;

        IServerSideSocket mSocket;

        IStubList mStubList;

        PlasticBinaryReader mReader;
        PlasticBinaryWriter mWriter;

        /// <summary>
        /// Reader and writer byte totals captured at the end of the previous request.
        /// CalculateTraffic subtracts them when there is no socket.
        /// </summary>
        Traffic mReaderTrafficAtRequestStart;
        /// <summary>
        /// Socket byte and time totals captured at the end of the previous request, so
        /// CalculateTraffic can report only this request's share.
        /// </summary>
        Traffic mSocketTrafficAtRequestStart;

        /// <summary>
        /// Cumulative LZ4 times read from the writer at the end of the previous request; the
        /// finally block in ProcessMethodCall subtracts them to get per-request values.
        /// </summary>
        long mCompressTimeAtRequestStart;
        long mUncompressTimeAtRequestStart;

        /// <summary>
        /// Deserialized once per connection by ProcessCallContext and then changed in place by
        /// ChangeInCallContext messages. It is set back to null after a version mismatch or a test
        /// restart, so the next request reads it again.
        /// </summary>
        ICmCallContextMessage mInitialCmCallContext;

        /// <summary>
        /// Holds the stream, certificate, capabilities message and SSL policy from connection start
        /// until the first request consumes them.
        /// </summary>
        class CapabilityNegotiationData
        {
            internal StreamStack St;
            internal X509Certificate Cert;
            internal ClientCapabilitiesMessage Msg;
            internal CapabilityNegotiation.IEnforceSslForClient EnforceSsl;
        }

        /// <summary>
        /// Non-null only until NegotiateCapabilities runs, which clears it in a finally block, so
        /// negotiation is attempted at most once per set of data.
        /// </summary>
        CapabilityNegotiationData mCapabilityNegotiationData;

        /// <summary>
        /// Builds the context and context-change messages; tests can supply their own factory.
        /// </summary>
        ICallCtxMsgObjCreator mCtxMsgCreator = new CallCtxMessageObjCreator();

        /// <summary>
        /// Tick count when work was queued; ProcessMethodCall subtracts it to log how long the
        /// request waited for a worker.
        /// </summary>
        int mEnqueuedTimeStamp;

        /// <summary>
        /// Measures time spent waiting in BeginReceive (Enter/Leave) and inside a method
        /// (EnterMethod/LeaveMethod); the connection list reads it through
        /// GetMsecWaitingInBeginReceive.
        /// </summary>
        ConnectionFromClientList.TimeInBeginReceive mTimeBeginReceive =
            new ConnectionFromClientList.TimeInBeginReceive();

        bool mbServerIsListeningLocallyOnly = false;

        bool mbIsTubeCall = false;

        /// <summary>
        /// When true, receives are never armed, queued work runs inline, addresses are fake,
        /// per-call auth is skipped and errors in ProcessMethodCall are rethrown.
        /// </summary>
        bool mUnitTesting = false;
        IStubReadFinished mNotifyReadFinishedForTesting = null;

        /// <summary>
        /// Incremented once per ProcessMethodCall, including requests that fail, and logged when
        /// the connection closes.
        /// </summary>
        long mRequestCount = 0;

        /// <summary>
        /// Passed to capability negotiation.
        /// </summary>
        FlexibleBufferPool mLz4BufferPool;

        ConnectionFromClientList.Status mCurrentStatus =
            ConnectionFromClientList.Status.Waiting;

        DateTime mDateCurrentStatus;

        DateTime mDateCreated;

        /// <summary>
        /// Static, so it counts receive callbacks running right now across all connections; it is
        /// logged on each wake-up.
        /// </summary>
        static int mAwaked = 0;

        /// <summary>
        /// Production factory; the connection id comes from the socket.
        /// </summary>
        public static ConnectionFromClient Create(
            IServerSideSocket socket,
            IStubList stubList,
            bool bIsTubeConnection,
            FlexibleBufferPool lz4BufferPool)
        {
            return new ConnectionFromClient(
                socket, stubList, null, bIsTubeConnection, lz4BufferPool);
        }

        public static ConnectionFromClient CreateForTesting(
            IStubList stubList, FlexibleBufferPool lz4BufferPool)
        {
            return CreateForTesting(stubList, null, lz4BufferPool);
        }

        /// <summary>
        /// Has no LZ4 pool; the callback is notified after each ReadFinished.Notify.
        /// </summary>
        public static ConnectionFromClient CreateForTestingWithReadFinished(
            IStubList stubList, IStubReadFinished notifyReadFinished)
        {
            ConnectionFromClient result = CreateForTesting(stubList, null, null);
            result.mNotifyReadFinishedForTesting = notifyReadFinished;
            return result;
        }

        /// <summary>
        /// Creates a socketless connection in unit-testing mode.
        /// </summary>
        public static ConnectionFromClient CreateForTesting(
            IStubList stubList,
            ICallCtxMsgObjCreator ctxMsgCreator,
            FlexibleBufferPool lz4BufferPool)
        {
            ConnectionFromClient result = new ConnectionFromClient(
                null, stubList, ctxMsgCreator, false, lz4BufferPool);
            result.mUnitTesting = true;
            if (ctxMsgCreator != null)
                result.mCtxMsgCreator = ctxMsgCreator;
            return result;
        }

        /// <summary>
        /// With no socket, the id comes from the shared test counter, so ids from the two sources
        /// can overlap.
        /// </summary>
        ConnectionFromClient(
            IServerSideSocket socket,
            IStubList stubList,
            ICallCtxMsgObjCreator ctxMsgCreator,
            bool bIsTubeConnection,
            FlexibleBufferPool lz4BufferPool)
        {
            mSocket = socket;
            if (mSocket == null)
                mConnectionId = Interlocked.Increment(ref mTestingConnectionCount);
            else
                mConnectionId = mSocket.GetSocketId();
            mStubList = stubList;
            mbIsTubeCall = bIsTubeConnection;
            if (ctxMsgCreator != null)
                mCtxMsgCreator = ctxMsgCreator;
            mLz4BufferPool = lz4BufferPool;
            mDateCreated = DateTime.Now;
            mDateCurrentStatus = mDateCreated;
        }

        /// <summary>
        /// Leaves mReader and mWriter null so FirstRequest is true on the first ProcessMethodCall,
        /// which then does TLS and creates the buffered reader and writer. Here it only arms the
        /// receive.
        /// </summary>
        internal void BeginProcessMessages(X509Certificate cert)
        {
            ConnectionFromClientList.Add(this);

            StreamStack st = mSocket.CreateNetworkStream();

            mCapabilityNegotiationData = new CapabilityNegotiationData();
            mCapabilityNegotiationData.Cert = cert;
            mCapabilityNegotiationData.St = st;

            LaunchReceiveAsync();
        }

        /// <summary>
        /// The capabilities bytes have already been read, so Msg is filled in and
        /// NegotiateCapabilities will not read it from the stream. Reader and writer are created
        /// directly, so FirstRequest is false and no TLS handshake runs. The first call is
        /// processed synchronously on the caller's thread.
        /// </summary>
        public void BeginProcessMessagesFromRemotingMethodRequest(
            StreamStack st,
            X509Certificate cert,
            byte[] capabilityBytes,
            CapabilityNegotiation.IEnforceSslForClient enforceSsl)
        {
            ConnectionFromClientList.Add(this);

            mReader = PlasticBinaryReader.CreateWithAnInitialReadCount(st, 6);
            mWriter = new PlasticBinaryWriter(st);

            mCapabilityNegotiationData = new CapabilityNegotiationData();
            mCapabilityNegotiationData.St = st;
            mCapabilityNegotiationData.Cert = cert;
            mCapabilityNegotiationData.EnforceSsl = enforceSsl;
            mCapabilityNegotiationData.Msg =
                ClientCapabilitiesMessage.CreateForServer.FromBuffer(capabilityBytes);

            mEnqueuedTimeStamp = Environment.TickCount;

            ProcessMethodCall();
        }

        /// <summary>
        /// Loops until ProcessMethodCall throws.
        /// </summary>
        public void StartServerLoopForTesting(
            PlasticBinaryReader reader, PlasticBinaryWriter writer)
        {
            BeginProcessMessagesFromTesting(reader, writer, false);

            while (true)
            {
                ProcessMethodCall();
            }
        }

        public void StartServerLoopForTesting(
            StreamStack stack, byte[] capabilityBytes)
        {
            BeginProcessMessagesFromRemotingMethodRequest(stack, null, capabilityBytes, null);

            while (true)
            {
                ProcessMethodCall();
            }
        }

        /// <summary>
        /// The reader and writer are replaced on every call. Negotiation data is recreated empty
        /// only on the first call or on request, so NegotiateCapabilities then reads the
        /// capabilities message from the new reader.
        /// </summary>
        public void BeginProcessMessagesFromTesting(
            PlasticBinaryReader reader, PlasticBinaryWriter writer, bool bRestartNegotiation)
        {
            ConnectionFromClientList.Add(this);

            if (mReader == null || bRestartNegotiation)
            {
                mCapabilityNegotiationData = new CapabilityNegotiationData();
                mInitialCmCallContext = null;
            }

            mReader = reader;
            mWriter = writer;

            ProcessMethodCall();
        }

        /// <summary>
        /// State is tied to the stream instance. Passing the same stream again keeps the negotiated
        /// reader, writer and call context; a new stream starts over.
        /// </summary>
        public void BeginProcessMessagesFromTesting(
            StreamStack st, X509Certificate cert, CapabilityNegotiation.IEnforceSslForClient enforceSsl)
        {
            ConnectionFromClientList.Add(this);

            if (mPreviousTestStream != st)
            {
                mReader = new PlasticBinaryReader(st);
                mWriter = new PlasticBinaryWriter(st);

                mCapabilityNegotiationData = new CapabilityNegotiationData();
                mCapabilityNegotiationData.St = st;
                mCapabilityNegotiationData.Cert = cert;
                mCapabilityNegotiationData.EnforceSsl = enforceSsl;
                mInitialCmCallContext = null;
            }

            mPreviousTestStream = st;

            ProcessMethodCall();
        }

        public void StartServerLoopForTesting(
            StreamStack st, X509Certificate cert, CapabilityNegotiation.IEnforceSslForClient enforceSsl)
        {
            ConnectionFromClientList.Add(this);

            if (mPreviousTestStream != st)
            {
                mReader = new PlasticBinaryReader(st);
                mWriter = new PlasticBinaryWriter(st);

                mCapabilityNegotiationData = new CapabilityNegotiationData();
                mCapabilityNegotiationData.St = st;
                mCapabilityNegotiationData.Cert = cert;
                mCapabilityNegotiationData.EnforceSsl = enforceSsl;
                mInitialCmCallContext = null;
            }

            mPreviousTestStream = st;

            while (true)
            {
                ProcessMethodCall();
            }
        }

        internal void ServerIsListeningLocallyOnly()
        {
            mbServerIsListeningLocallyOnly = true;
        }

        /// <summary>
        /// Runs only while negotiation data exists. The data is cleared in finally, so a failed
        /// negotiation is not retried and its exception reaches ProcessMethodCall, which closes the
        /// connection. Negotiate takes mReader and mWriter by ref and can swap them. The retry flag
        /// goes to CallLog.
        /// </summary>
        void NegotiateCapabilities(out bool bIsWriteMethodRetry)
        {
            bIsWriteMethodRetry = false;

            if (mCapabilityNegotiationData == null)
                return;

            try
            {
                if (mCapabilityNegotiationData.Msg == null)
                    mCapabilityNegotiationData.Msg =
                        ClientCapabilitiesMessage.CreateForServer.FromReader(mReader);

                CapabilityNegotiation.Negotiate(
                    mCapabilityNegotiationData.St,
                    ref mReader,
                    ref mWriter,
                    mCapabilityNegotiationData.Msg,
                    mLz4BufferPool,
                    GetClientAddress(),
                    mCapabilityNegotiationData.Cert,
                    mCapabilityNegotiationData.EnforceSsl,
                    out bIsWriteMethodRetry);
            }
            finally
            {
                mCapabilityNegotiationData = null;
            }
        }

        /// <summary>
        /// Returns true when a call context is available. After the first success the cached
        /// context is reused. Returns false only after a version mismatch has been answered with an
        /// error and the rest of the request discarded. Any other error is rethrown.
        /// </summary>
        bool ProcessCallContext()
        {
            if (mInitialCmCallContext != null)
                return true;

            mInitialCmCallContext = mCtxMsgCreator.CreateCtxMsg();

            // Byte count before the context; DiscardPending uses it to drop the rest of the
            // rejected request.
            int prevTotalRead = mReader.GetReadBytes();

            try
            {
                mInitialCmCallContext.Deserialize(mReader);
            }
            catch (Exception e)
            {
                // Clears the per-thread log properties so this failure is not tagged with values
                // left on the thread by an earlier request.
                LogManager.SetThreadContextProperty(
                    "ClientMachine", string.Empty);
                LogManager.SetThreadContextProperty(
                    "TransactionID", string.Empty);
                LogManager.SetThreadContextProperty(
                    "UserId", string.Empty);

                if (!IsVersionException(e))
                {
                    mLog.ErrorFormat(
                        "conn {0,4}. Error deserializing CmCallContext. {1}",
                        mConnectionId, e.Message);
                    throw;
                }

                // If even the error response cannot be sent, rethrow so the connection is closed.
                if (!SendExceptionResponse(e, mWriter, "CallContext version mismatch"))
                    throw;

                InputDiscarder.DiscardPending(mReader, prevTotalRead);
                // Cleared so the next request on this connection deserializes a fresh context.
                mInitialCmCallContext = null;
                return false;
            }

            LogManager.SetThreadContextProperty(
                "ClientMachine",
                mInitialCmCallContext.MachineName);
            LogManager.SetThreadContextProperty(
                "TransactionID",
                mInitialCmCallContext.CurrentTransaction.ToString());

            // Used in logs when the context carries no credentials.
            string userIdInfo = "UNKNOWN";
            string userName = "UNKNOWN";

            if (mInitialCmCallContext.UserCredentials != null)
            {
                userIdInfo = mInitialCmCallContext.UserCredentials.User.Data;
                userName = mInitialCmCallContext.UserCredentials.Mode.ToString();
            }

            LogManager.SetThreadContextProperty(
                "UserId", userIdInfo);

            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.UserCredentials.Mode {1}",
                mConnectionId, userName);
            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.UserCredentials.User.Data {1}",
                mConnectionId, userIdInfo);
            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.Organization {1}",
                mConnectionId, mInitialCmCallContext.Organization);
            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.MachineName {1}",
                mConnectionId, mInitialCmCallContext.MachineName);
            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.SecurityCtx {1}",
                mConnectionId, mInitialCmCallContext.SecurityCtx.ToString());
            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.CurrentTransaction {1}",
                mConnectionId, mInitialCmCallContext.CurrentTransaction.ToString());
            mLog.DebugFormat(
                "conn {0,4}. mInitialCmCallContext.Version {1}",
                mConnectionId, mInitialCmCallContext.Version);

            return true;
        }

        /// <summary>
        /// Completion callback of the socket receive. It closes the connection on a socket error,
        /// on a dead socket or on any exception. Otherwise it queues the request on the worker
        /// pool.
        /// </summary>
        void MessageReceivedAsync(IAsyncResult ar)
        {
            mTimeBeginReceive.Leave();

            LogInit.InitLogForReceiveAsyncThread();

            Interlocked.Increment(ref mAwaked);

            mLog.DebugFormat("conn {0,4}. awaked. total {1}", mConnectionId, mAwaked);

            try
            {
                SocketError errorCode;
                mSocket.EndReceive(ar, out errorCode);

                // A completion that arrives after FinishConn is dropped.
                if (mbIsFinished)
                    return;

                if (errorCode != SocketError.Success)
                {
                    // Stops any worker still running a call for this connection before closing it.
                    WorkerThreadPool.Get().TryToAbortThreadForConnection(this);

                    mLog.DebugFormat("conn {0,4}. Finished. {1}", mConnectionId, errorCode);

                    ((ConnectionFromClientList.IConnection)this).FinishConn();
                    return;
                }

                if (!((WorkerThreadPool.IConnectionFromClient)this).IsAlive())
                {
                    mLog.DebugFormat("conn {0,4}. Closed.", mConnectionId);

                    ((ConnectionFromClientList.IConnection)this).FinishConn();
                    return;
                }

                EnqueueWorkInThreadPool();
            }
            catch (Exception e)
            {
                mLog.InfoFormat("conn {0,4}. {1}", mConnectionId, e.Message);

                ((ConnectionFromClientList.IConnection)this).FinishConn();
            }
            finally
            {
                Interlocked.Decrement(ref mAwaked);
            }
        }

        /// <summary>
        /// Handles one request: first-request setup, negotiation, call context, context changes,
        /// stub dispatch and response. Recoverable version errors keep the connection open; other
        /// send failures, timeouts, migrated organizations and setup errors close it. The finally
        /// block always records traffic and timings.
        /// </summary>
        void ProcessMethodCall()
        {
            mTimeBeginReceive.EnterMethod();
            SetStatus(ConnectionFromClientList.Status.Active);

            // Serializes requests on this connection, because ReadFinished rearms the receive
            // before the current call finishes, so a second request can be queued meanwhile.
            lock (this)
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                // Queue wait: tick count now minus the tick count when the work was enqueued.
                int elapsed = Environment.TickCount - mEnqueuedTimeStamp;

                Interlocked.Increment(ref mRequestCount);

                ReadFinished readFinished = null;

                try
                {
                    CallLog.StartMethodNoNameYet(
                        GetClientAddress(),
                        mbIsTubeCall,
                        mbServerIsListeningLocallyOnly,
                        true, false, false,
                        PlasticMethodCall.Status.Proto);

                    // TLS is stacked before the buffered stream, so buffering sits on top of the
                    // encrypted layer.
                    if (FirstRequest(mReader, mWriter, mCapabilityNegotiationData))
                    {
                        AuthenticateConnection(mCapabilityNegotiationData, this);

                        CreateReaderAndWriter(mCapabilityNegotiationData.St, out mReader, out mWriter);
                    }

                    // The read buffer is allocated here, freed in ReadFinished.Notify once the
                    // arguments are read, and freed again in finally in case Notify never ran.
                    BufferedStreamBufferAlloc.EnsureAlloc(mReader.GetInnerStream());

                    SetSslInCallLog(mReader);

                    bool bIsWriteMethodRetry;
                    NegotiateCapabilities(out bIsWriteMethodRetry);

                    // Byte position before the context; used to discard pending input after a
                    // version error.
                    int excessBeforeInitialCallContext = mReader.GetReadBytes();

                    // The mismatch has already been answered, so the connection skips this request
                    // and waits for the next one. The finally block still logs the call.
                    if (!ProcessCallContext())
                    {
                        LaunchReceiveAsync();
                        return;
                    }

                    CallLog.SetCallerInfo(mInitialCmCallContext);

                    bool bSendSuccess;
                    PlasticMethods method;

                    method = (PlasticMethods)mReader.ReadByte();
                    // Created before the context-change loop, so that if reading a change fails,
                    // the receive is still rearmed through EnsureLaunchReceiveAsync.
                    readFinished = new ReadFinished(
                        this,
                        method);

                    try
                    {
                        // Each change message is followed by another method byte. For example, the
                        // bytes [ChangeInCallContext][TransactionChanged][payload][method] apply
                        // one change, then read the real method.
                        while (method == PlasticMethods.ChangeInCallContext)
                        {
                            ReceiveChangeInCallContext(mReader, mInitialCmCallContext);
                            CallLog.SetCallerInfo(mInitialCmCallContext);
                            method = (PlasticMethods)mReader.ReadByte();
                        }

                        // Copies the message into the thread's CmCallContext, which is cleared in
                        // the inner finally so the next request on this worker thread does not
                        // inherit it.
                        InitializeCallContextFromCallContextMsg(mInitialCmCallContext);

                        short clientVersion = GetClientVersion(mInitialCmCallContext);

                        CallLog.CompleteMethodCall(
                            method, clientVersion, bIsWriteMethodRetry);
                        CallLog.SetStatus(PlasticMethodCall.Status.Read);

                        // Replaced so its timers start after the context changes and it carries
                        // the final method.
                        readFinished = new ReadFinished(
                            this,
                            method);

                        // The stub reads its arguments and calls Notify on readFinished when done,
                        // then runs the method.
                        INetworkMessage response = RunMethodCall(
                            method, mReader, FindStub(method), readFinished);

                        CallLog.AddMethodProcessTime(
                            (int)readFinished.GetMsEllapsedSinceReadFinished());

                        CallLog.SetStatus(PlasticMethodCall.Status.Send);

                        // Notify freed the buffer, so it is allocated again for writing the
                        // response.
                        BufferedStreamBufferAlloc.EnsureAlloc(mReader.GetInnerStream());

                        bSendSuccess = SendSuccessfulResponse(response, mWriter, method);
                    }
                    catch (Exception e)
                    {
                        mLog.ErrorFormat(
                            "conn {0,4}. Error in ProcessMethodCall for method {1}. {2}",
                            mConnectionId, method.ToString(), e.Message);
                        mLog.Debug(e.StackTrace);

                        bSendSuccess = SendExceptionResponse(e, mWriter, method.ToString());

                        CallLog.SetError(e);

                        // An error response may have been sent, but these errors still close the
                        // connection.
                        if (IsTimeoutException(e) ||
                            e is Codice.CM.Common.CmOrganizationMigratedException)
                            bSendSuccess = false;

                        // In tests a migrated organization returns without rearming the receive.
                        if (mUnitTesting && (e is Codice.CM.Common.CmOrganizationMigratedException))
                            return;

                        //must continue listening if possible
                        if (bSendSuccess && IsVersionException(e))
                        {
                            if (StreamStack.ContainsSslStream(mReader))
                                bSendSuccess = false;

                            // The connection stays open, but the unread rest of the request is
                            // dropped so the next request starts at a message boundary. Over SSL
                            // the connection is closed instead, though the discard still runs.
                            InputDiscarder.DiscardPending(mReader, excessBeforeInitialCallContext);
                        }
                    }
                    finally
                    {
                        CmCallContext.Current.Clean();
                        CmCallContext.Current.SetCredentials(null);
                    }

                    if (!bSendSuccess)
                    {
                        mLog.InfoFormat(
                            "conn {0,4} will not continue listening ", mConnectionId);

                        ((ConnectionFromClientList.IConnection)this).FinishConn();
                        return;
                    }

                    // Rearms the receive when the stub never called Notify, for example when
                    // FindStub threw. It does nothing if Notify already did.
                    if (readFinished != null)
                        readFinished.EnsureLaunchReceiveAsync();
                }
                catch (Exception e)
                {
                    mLog.InfoFormat("conn {0,4}. {1}", mConnectionId, e.Message);
                    ((ConnectionFromClientList.IConnection)this).FinishConn();
                    CallLog.SetError(e);
                    if (mUnitTesting)
                    {
                        mWriter.GetInnerStream().Close();
                        throw;
                    }
                }
                finally
                {
                    // mReader is null here when setup failed before the reader existed.
                    if (mReader != null)
                        BufferedStreamBufferAlloc.EnsureFree(mReader.GetInnerStream());

                    long readBytes;
                    long writtenBytes;
                    long readTime;
                    long writeTime;
                    CalculateTraffic(
                        out readBytes, out writtenBytes, out readTime, out writeTime);

                    long currentLz4CompressTime = 0;
                    long currentLz4UncompressTime = 0;

                    if (mWriter != null)
                        GetLz4Times.FromWriter(
                            mWriter,
                            out currentLz4CompressTime,
                            out currentLz4UncompressTime);

                    // Per-request values come from cumulative totals. If the writer's compress
                    // total was 120 at the previous request and is 150 now, this request adds 30.
                    long requestCompressTime = currentLz4CompressTime - mCompressTimeAtRequestStart;
                    long requestUncompressTime = currentLz4UncompressTime - mUncompressTimeAtRequestStart;

                    CallLog.AddCompressTime(
                        (int)(requestCompressTime + requestUncompressTime));

                    mCompressTimeAtRequestStart = currentLz4CompressTime;
                    mUncompressTimeAtRequestStart = currentLz4UncompressTime;

                    // Uncompress time is subtracted so deserialization time counts only decoding.
                    if (readFinished != null)
                        CallLog.AddDeserializationTime(
                            (int)(readFinished.GetDeserializationTime() - requestUncompressTime));

                    stopWatch.Stop();
                    CallLog.EndMethod(
                        mConnectionId,
                        "plasticproto",
                        readBytes, readTime,
                        writtenBytes, writeTime,
                        stopWatch.ElapsedMilliseconds, elapsed);

                    // Snapshots for the next request's deltas; only the byte counts are kept,
                    // since readers have no times.
                    if (mReader != null && mWriter != null)
                        mReaderTrafficAtRequestStart.Set(
                            mReader.GetReadBytes(),
                            mWriter.GetWrittenBytes(),
                            0, 0);

                    TransferStats.AddReceived(readBytes);
                    TransferStats.AddSent(writtenBytes);

                    if (mSocket != null)
                        mSocketTrafficAtRequestStart.Set(
                            mSocket.GetReadBytes(),
                            mSocket.GetWrittenBytes(),
                            mSocket.GetReadTime(),
                            mSocket.GetWriteTime());

                    mTimeBeginReceive.LeaveMethod();
                    SetStatus(ConnectionFromClientList.Status.Waiting);
                }
            }
        }

        /// <summary>
        /// Returns 0 when no context has been read.
        /// </summary>
        static short GetClientVersion(ICmCallContextMessage mInitialCmCallContext)
        {
            if (mInitialCmCallContext != null)
                return mInitialCmCallContext.FullVersion;

            return 0;
        }

        /// <summary>
        /// The after-hook runs even when the stub throws.
        /// </summary>
        INetworkMessage RunMethodCall(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStub stub,
            ReadFinished onReadFinished)
        {
            BeforeAfterInvokeMethod.RunBefore();
            try
            {
                return stub.ProcessMessage(method, reader, onReadFinished);
            }
            finally
            {
                BeforeAfterInvokeMethod.RunAfter();
            }
        }

        /// <summary>
        /// Uses the socket counters when there is a socket, otherwise the reader and writer
        /// counters with zero times. For example, a socket read total of 10,500 against a snapshot
        /// of 10,000 reports 500 bytes.
        /// </summary>
        void CalculateTraffic(
            out long readBytes,
            out long writtenBytes,
            out long readTime,
            out long writeTime)
        {
            if (mSocket != null)
            {
                readBytes = mSocket.GetReadBytes() - mSocketTrafficAtRequestStart.RecvBytes;
                writtenBytes = mSocket.GetWrittenBytes() - mSocketTrafficAtRequestStart.SentBytes;

                readTime = mSocket.GetReadTime() - mSocketTrafficAtRequestStart.RecvTime;
                writeTime = mSocket.GetWriteTime() - mSocketTrafficAtRequestStart.SentTime;
                return;
            }

            readBytes = mReader.GetReadBytes() - mReaderTrafficAtRequestStart.RecvBytes;
            writtenBytes = mWriter.GetWrittenBytes() - mReaderTrafficAtRequestStart.SentBytes;

            readTime = 0;
            writeTime = 0;
        }

        /// <summary>
        /// These errors are treated as recoverable: the client gets an error response and the
        /// connection can keep serving.
        /// </summary>
        static bool IsVersionException(Exception e)
        {
            return e is MethodVersionNotSupportedException ||
                   e is MethodNotFoundException ||
                   e is CmCallContextChangeVersionNotSupportedException ||
                   e is CmCallContextMessageVersionNotSupportedException;
        }

        /// <summary>
        /// Logged serialization time excludes the socket write time and LZ4 compress time spent
        /// inside Serialize. For example, 40 ms elapsed with 15 ms of socket writes and 5 ms of
        /// compression logs 20 ms. Returns false on any failure, and the caller then closes the
        /// connection.
        /// </summary>
        bool SendSuccessfulResponse(
            INetworkMessage response, PlasticBinaryWriter writer, PlasticMethods method)
        {
            try
            {
                Stopwatch serializationTimer = Stopwatch.StartNew();

                long socketWriteTimeBeforeSend = GetSocketWriteTime(mSocket);

                long initialLz4CompressTime;
                long initialLz4UncompressTime;

                GetLz4Times.FromWriter(
                    writer, out initialLz4CompressTime, out initialLz4UncompressTime);

                response.Serialize(writer);

                long currentLz4CompressTime;
                long currentLz4UncompressTime;

                GetLz4Times.FromWriter(
                    writer, out currentLz4CompressTime, out currentLz4UncompressTime);

                serializationTimer.Stop();

                CallLog.AddSerializationTime(
                    (int)(serializationTimer.ElapsedMilliseconds -
                        (GetSocketWriteTime(mSocket) - socketWriteTimeBeforeSend) -
                        (currentLz4CompressTime - initialLz4CompressTime)));

                writer.Flush();
                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "conn {0,4}. Error sending a successful response for method [{1}]. {2}",
                    mConnectionId, method.ToString(), e.Message);
                mLog.Debug(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Socketless connections report 0, so the subtraction in SendSuccessfulResponse has no
        /// effect.
        /// </summary>
        static long GetSocketWriteTime(IServerSideSocket socket)
        {
            if (socket == null)
                return 0;
            return socket.GetWriteTime();
        }

        /// <summary>
        /// Serializes through the writer returned by StreamStack.GetNonBufferedWriter. Returns
        /// false if sending fails, which callers treat as a reason to close.
        /// </summary>
        bool SendExceptionResponse(Exception e, PlasticBinaryWriter writer, string action)
        {
            try
            {
                writer = StreamStack.GetNonBufferedWriter(writer);

                ExceptionSerialization.SerializeErrorResponse(e, writer);
                writer.Flush();
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "conn {0,4}. Error sending an exception response for [{1}]. {2}",
                   mConnectionId, action, ex.Message);
                mLog.Debug(ex.StackTrace);
                return false;
            }
        }

        //
        // ConnectionFromClientList.IConnection
        //
        void ConnectionFromClientList.IConnection.FinishConn()
        {
            if (mbIsFinished)
                return;

            try
            {
                mbIsFinished = true;

                if (mSocket != null)
                {
                    mLog.InfoFormat(
                        "conn {0,4} from {1} closed. Requests attended: {2, 4}",
                        mConnectionId, GetClientAddress(), mRequestCount);

                    mSocket.Close();
                }

                if (mReader != null)
                    mReader.Close();

                if (mWriter != null)
                    mWriter.CloseFile();
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("conn {0,4}. Error finishing connection {1}", mConnectionId, e.Message);
                mLog.Debug(e.StackTrace);
            }
            finally
            {
                ConnectionFromClientList.Remove(this);
            }
        }

        int ConnectionFromClientList.IConnection.GetMsecWaitingInBeginReceive()
        {
            return mTimeBeginReceive.GetMsecs();
        }

        long ConnectionFromClientList.IConnection.GetId()
        {
            return mConnectionId;
        }

        ConnectionFromClientList.Status ConnectionFromClientList.IConnection.GetCurrentStatus()
        {
            return mCurrentStatus;
        }

        DateTime ConnectionFromClientList.IConnection.GetDateCreated()
        {
            return mDateCreated;
        }

        DateTime ConnectionFromClientList.IConnection.GetDateEnteredCurrentStatus()
        {
            return mDateCurrentStatus;
        }

        string ConnectionFromClientList.IConnection.GetClientAddress()
        {
            return GetClientAddress();
        }

        /// <summary>
        /// Tests report a fixed fake endpoint; socketless non-test connections report an empty
        /// string.
        /// </summary>
        string ConnectionFromClientList.IConnection.GetLocalEndPoint()
        {
            if (mUnitTesting)
                return "nunit-testing-fake-local-end-point";

            if (mSocket == null)
                return string.Empty;

            return mSocket.GetLocalEndPoint();
        }

        long ConnectionFromClientList.IConnection.GetRequestAttendedCount()
        {
            return mRequestCount;
        }

        //
        // WorkerThreadPool.IConnectionFromClient
        //
        long WorkerThreadPool.IConnectionFromClient.GetConnId()
        {
            return mConnectionId;
        }

        /// <summary>
        /// Copies every field of the message into the current thread's CmCallContext, which stubs
        /// run under.
        /// </summary>
        void InitializeCallContextFromCallContextMsg(ICmCallContextMessage msg)
        {
            CmCallContext.Current.SetFromNetwork(
                msg.UserCredentials,
                msg.Organization,
                msg.SecurityCtx,
                msg.Version,
                msg.MachineName,
                msg.CurrentTransaction,
                msg.FullVersion,
                msg.ImportAuthor);
        }


        //
        // NetworkThread.IConnectionFromClient
        //

        void NetworkThread.IConnectionFromClient.ReceiveAsync()
        {
            if (mSocket == null)
                return;

            try
            {
                mLog.DebugFormat(
                    "conn {0,4}. ReceiveAsync", mConnectionId);

                mSocket.BeginReceive(
                    mSmallBuffer,
                    new AsyncCallback(MessageReceivedAsync));

                mTimeBeginReceive.Enter();
            }
            catch (Exception)
            {
                mLog.ErrorFormat(
                    "conn {0,4}. ReceiveAsync Failed", mConnectionId);
                ((ConnectionFromClientList.IConnection)this).FinishConn();
                throw;
            }
        }

        //
        // WorkerThreadPool.IConnectionFromClient
        //

        bool WorkerThreadPool.IConnectionFromClient.IsAlive()
        {
            if (mSocket == null)
                return true;

            return mSocket.IsAlive();
        }

        /// <summary>
        /// The timestamp is taken before queuing, so queue wait includes time spent in the pool. In
        /// tests the request runs inline on the current thread.
        /// </summary>
        void EnqueueWorkInThreadPool()
        {
            mEnqueuedTimeStamp = Environment.TickCount;

            if (mUnitTesting)
            {
                ProcessMethodCall();
                return;
            }

            WorkerThreadPool.Get().EnqueueWork(
                this, ProcessMethodCall);
        }

        /// <summary>
        /// Hands the connection to NetworkThread, which later calls ReceiveAsync; in tests nothing
        /// is armed.
        /// </summary>
        void LaunchReceiveAsync()
        {
            if (mUnitTesting)
                return;

            NetworkThread.Enqueue(this);
        }

        /// <summary>
        /// True only on the BeginProcessMessages path: no reader or writer yet, and negotiation
        /// data is still present.
        /// </summary>
        static bool FirstRequest(PlasticBinaryReader reader, PlasticBinaryWriter writer,
           CapabilityNegotiationData cap)
        {
            return
                reader == null && writer == null && cap != null;
        }

        /// <summary>
        /// Stacks a pooled buffered stream over the current top, then builds a reader and writer
        /// over the same stack.
        /// </summary>
        static void CreateReaderAndWriter(
            StreamStack st, out PlasticBinaryReader reader, out PlasticBinaryWriter writer)
        {
            st.Stack(PlasticBufferedStream.WithBufferPool(st.Top(),
                FlexibleBufferPool.Shared, 2097152));

            reader = new PlasticBinaryReader(st);
            writer = new PlasticBinaryWriter(st);
        }

        /// <summary>
        /// Without a certificate the connection stays plain. Otherwise a blocking TLS server
        /// handshake runs on the worker thread. It requires no client certificate, skips revocation
        /// checks, and SslProtocols.None lets the operating system choose the protocol. The
        /// SslStream is then stacked so later layers read and write through it.
        /// </summary>
        static void AuthenticateConnection(CapabilityNegotiationData cap, ConnectionFromClient conn)
        {
            if (cap.Cert == null)
                return;

            conn.SetStatus(ConnectionFromClientList.Status.SslAuth);

            CallLog.SetStatus(PlasticMethodCall.Status.SslAuth);

            SslStream sslStream = new SslStream(cap.St.Top());

            int ticks = Environment.TickCount;

            sslStream.AuthenticateAsServer(cap.Cert, false, SslProtocols.None, false);

            mLog.DebugFormat("conn {0,4}. AuthenticateConnection {1} ms",
                conn.mConnectionId, Environment.TickCount - ticks);

            cap.St.Stack(sslStream);
        }

        static void SetSslInCallLog(PlasticBinaryReader reader)
        {
            if (StreamStack.ContainsSslStream(reader))
                CallLog.SetSsl();
        }

        /// <summary>
        /// Applies one change to the cached context. Transaction and credential changes also update
        /// the per-thread log properties; a security change also sets the import author.
        /// </summary>
        void ReceiveChangeInCallContext(
            PlasticBinaryReader reader, ICmCallContextMessage callCtx)
        {
            ChangeInCallContext how = (ChangeInCallContext)
                reader.ReadByte();

            switch (how)
            {
                case ChangeInCallContext.TransactionChanged:
                    ITransactionCtxChange transMsg = mCtxMsgCreator.CreateTransCtxChangeMsg();
                    transMsg.Deserialize(reader);
                    callCtx.CurrentTransaction = transMsg.GetTransactionId();

                    mLog.InfoFormat("conn {0,4}. CmCallContext TransactionId changed to {1}",
                        mConnectionId, transMsg.GetTransactionId());

                    LogManager.SetThreadContextProperty(
                        "TransactionID",
                        transMsg.GetTransactionId().ToString());

                    break;
                case ChangeInCallContext.SecurityCtxChanged:
                    ISecCtxChange secMsg = mCtxMsgCreator.CreateSecurityCtxChangeMsg();
                    secMsg.Deserialize(reader);
                    callCtx.SecurityCtx = secMsg.GetSecurityCtx();
                    callCtx.ImportAuthor = secMsg.GetImportAuthor();

                    mLog.InfoFormat("conn {0,4}. CmCallContext SecurityCtxChanged changed to [{1}]. Author: [{2}]",
                        mConnectionId, secMsg.GetSecurityCtx(), secMsg.GetImportAuthor());
                    break;
                case ChangeInCallContext.CredentialsChanged:
                    ICredsCtxChange credsMsg = mCtxMsgCreator.CreateCredsCtxChangeMsg();
                    credsMsg.Deserialize(reader);
                    callCtx.UserCredentials = credsMsg.GetUserCredentials();

                    mLog.InfoFormat("conn {0,4}. CmCallContext UserCredentials changed to {1} {2}",
                        mConnectionId, credsMsg.GetUserCredentials().Mode, credsMsg.GetUserCredentials().User.Data);

                    LogManager.SetThreadContextProperty(
                        "UserId",
                        credsMsg.GetUserCredentials().User.Data);
                    break;
            }
        }

        /// <summary>
        /// Returns an empty string when there is no socket or the socket has no address.
        /// </summary>
        string GetClientAddress()
        {
            if (mUnitTesting)
                return "nunit-testing-fake-client";

            if (mSocket == null)
                return string.Empty;

            IPAddress clientAddress = mSocket.GetClientAddress();

            if (clientAddress == null)
                return string.Empty;

            return clientAddress.ToString();
        }

        /// <summary>
        /// A missing stub becomes MethodNotFoundException, which IsVersionException treats as
        /// recoverable.
        /// </summary>
        IStub FindStub(PlasticMethods method)
        {
            IStub stub = mStubList.FindStub(method);

            if (stub == null)
                throw new MethodNotFoundException((byte)method);

            return stub;
        }

        void SetStatus(ConnectionFromClientList.Status status)
        {
            mDateCurrentStatus = DateTime.Now;
            mCurrentStatus = status;
        }

        /// <summary>
        /// Checks the exception and one level of InnerException for a socket timeout.
        /// </summary>
        static bool IsTimeoutException(Exception e)
        {
            if (e is SocketException)
                return ((SocketException)e).SocketErrorCode == SocketError.TimedOut;

            return e.InnerException != null &&
                e.InnerException is SocketException &&
                ((SocketException)e.InnerException).SocketErrorCode == SocketError.TimedOut;
        }

        /// <summary>
        /// Passed to the stub, which calls Notify once its arguments are read. Notify records
        /// deserialization time, frees the read buffer, runs per-call authentication and rearms the
        /// receive. EnsureLaunchReceiveAsync covers paths where Notify never ran.
        /// </summary>
        class ReadFinished : IStubReadFinished
        {
            bool mbLaunchReceiveAsyncDone = false;

            ConnectionFromClient mConn;
            PlasticMethods mMethod;

            /// <summary>
            /// Starts when the method byte has just been read, so it covers reading the arguments.
            /// </summary>
            Stopwatch mReadStopwatch = Stopwatch.StartNew();
            Stopwatch mTimeAfterRead = null;

            long mSocketReadTimeAtStart = 0;

            long mDeserializationTime = 0;

            internal ReadFinished(
                ConnectionFromClient conn,
                PlasticMethods method)
            {
                mConn = conn;
                mMethod = method;

                if (mConn.mSocket != null)
                    mSocketReadTimeAtStart = mConn.mSocket.GetReadTime();
            }

            internal void EnsureLaunchReceiveAsync()
            {
                if (mbLaunchReceiveAsyncDone)
                    return;
                mConn.LaunchReceiveAsync();
            }

            /// <summary>
            /// Returns 0 if Notify never ran.
            /// </summary>
            internal long GetMsEllapsedSinceReadFinished()
            {
                if (mTimeAfterRead == null)
                    return 0;
                mTimeAfterRead.Stop();
                return mTimeAfterRead.ElapsedMilliseconds;
            }

            internal long GetDeserializationTime()
            {
                return mDeserializationTime;
            }

            /// <summary>
            /// Deserialization time is elapsed time minus socket read time. For example, 30 ms
            /// elapsed with 12 ms of socket reads gives 18 ms.
            /// </summary>
            static long CalculateDeserializationTime(
                ConnectionFromClient conn,
                Stopwatch readStopwatch,
                long socketReadTimeAtStart)
            {
                long socketReadTime = 0;

                if (conn.mSocket != null)
                    socketReadTime = conn.mSocket.GetReadTime() - socketReadTimeAtStart;

                return readStopwatch.ElapsedMilliseconds - socketReadTime;
            }

            //
            // IStubReadFinished
            //
            void IStubReadFinished.Notify()
            {
                mTimeAfterRead = Stopwatch.StartNew();

                mReadStopwatch.Stop();
                mDeserializationTime = CalculateDeserializationTime(
                    mConn, mReadStopwatch, mSocketReadTimeAtStart);

                BufferedStreamBufferAlloc.EnsureFree(mConn.mReader.GetInnerStream());

                CallLog.SetStatus(PlasticMethodCall.Status.Run);

                try
                {
                    // Per-call authentication; an exception from it propagates to the stub after
                    // the finally below runs.
                    if (!mConn.mUnitTesting
                        && AuthPerCall.RunPlasticProto(mMethod))
                    {
                        CallLog.SetAsAuthenticated();
                    }
                }
                finally
                {
                    // Rearms the receive even when authentication throws.
                    mConn.LaunchReceiveAsync();

                    if (mConn.mNotifyReadFinishedForTesting != null)
                        mConn.mNotifyReadFinishedForTesting.Notify();

                    // Set last, so EnsureLaunchReceiveAsync will not arm a second receive.
                    mbLaunchReceiveAsyncDone = true;
                }
            }
        }

        /// <summary>
        /// A struct held in fields, so calling Set on those fields updates them in place.
        /// </summary>
        struct Traffic
        {
            internal long RecvBytes;
            internal long SentBytes;
            internal long RecvTime;
            internal long SentTime;

            internal void Set(long recv, long sent, long recvTime, long sentTime)
            {
                RecvBytes = recv;
                SentBytes = sent;

                RecvTime = recvTime;
                SentTime = sentTime;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("PlasticProto.ConnectionFromClient");
    }
}
