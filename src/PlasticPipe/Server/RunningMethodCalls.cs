/*
 * Tracks the method call each server thread is currently handling, so later code on the same
 * thread can attach user, organization, repository, timings, status and errors without passing the
 * call object around. RunningMethodCalls keys PlasticMethodCall records by managed thread id in
 * one dictionary, which also serves as its lock. Start registers or refills the current thread's
 * entry, the setters and getters act on that entry, and End removes and returns it. Calls made on
 * a thread that has no entry are ignored or return a default value. The snapshot and lookup
 * methods let other threads inspect calls that are still in flight.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using Codice.CM.Common;
using Codice.Utils;

using Codice.LogWrapper;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    /// <summary>
    /// Per-request record. Its internal setters take no lock themselves; RunningMethodCalls calls
    /// them while holding its dictionary lock.
    /// </summary>
    public class PlasticMethodCall
    {
        public PlasticMethodCall(
            PlasticMethods name,
            string clientAddress,
            short clientBuildNumber,
            bool bIsTubeCall,
            bool bIsMethodRetry,
            bool bIsLocalOnlyServer,
            bool bIsPlasticProtocolCall,
            bool bIsGitServerCall,
            bool bIsWebUICall,
            int thread,
            DateTime start
        )
        {
            // Interlocked.Increment on the static counter gives each instance a distinct id
            // starting at 1, even when threads construct calls at the same time. The id also goes
            // into the logging thread context, so this thread's log lines carry it.
            mRequestId = Interlocked.Increment(ref RequestCount);
            LogManager.SetThreadContextProperty("RequestId", mRequestId.ToString());
            mName = name;
            mClientAddress = clientAddress;
            mClientBuildNumber = clientBuildNumber;
            mIsTubeCall = bIsTubeCall;
            mIsMethodRetry = bIsMethodRetry;
            mThread = thread;
            mStart = start;
            mIsLocalOnlyServer = bIsLocalOnlyServer;
            mIsPlasticProtocolCall = bIsPlasticProtocolCall;
            mIsGitServerCall = bIsGitServerCall;
            mIsWebUICall = bIsWebUICall;

            // Must run on the thread that will handle the call, because the baseline CPU times are
            // read for the calling thread.
            InitializeWindowsThreadUsage();
        }

        /// <summary>
        /// Reuses an existing record for a new request on the same thread. Only the descriptive
        /// fields change; the request id, start time, thread, status, user, organization,
        /// repository, SSL and authentication flags, error, CPU baselines and accumulated timings
        /// keep their earlier values.
        /// </summary>
        public void Fill(
            PlasticMethods name,
            string clientAddress,
            short clientBuildNumber,
            bool bIsTubeCall,
            bool bIsMethodRetry,
            bool bIsLocalOnlyServer,
            bool bIsPlasticProtocolCall,
            bool bIsGitServerCall,
            bool bIsWebUICall
        )
        {
            mName = name;
            mClientAddress = clientAddress;
            mClientBuildNumber = clientBuildNumber;
            mIsTubeCall = bIsTubeCall;
            mIsMethodRetry = bIsMethodRetry;
            mIsLocalOnlyServer = bIsLocalOnlyServer;
            mIsPlasticProtocolCall = bIsPlasticProtocolCall;
            mIsGitServerCall = bIsGitServerCall;
            mIsWebUICall = bIsWebUICall;
        }

        public PlasticMethods Name
        {
            get { return mName; }
        }

        public long RequestId
        {
            get { return mRequestId; }
        }

        public string ClientAddress
        {
            get { return mClientAddress; }
        }

        public short ClientBuildNumber
        {
            get { return mClientBuildNumber; }
        }

        public bool IsTubeCall
        {
            get { return mIsTubeCall; }
        }

        public bool IsWebUICall
        {
            get { return mIsWebUICall; }
        }

        public bool IsMethodRetry
        {
            get { return mIsMethodRetry; }
        }

        public bool IsPlasticProtocolCall
        {
            get { return mIsPlasticProtocolCall; }
        }

        public bool IsSslCall
        {
            get { return mIsSslCall; }
        }

        public bool IsAuthenticatedCall
        {
            get
            {
                return mbIsAuthenticated;
            }
        }

        internal bool IsLocalOnlyServer
        {
            get { return mIsLocalOnlyServer; }
        }

        internal bool IsGitServerCall
        {
            get { return mIsGitServerCall; }
        }

        public int Thread
        {
            get { return mThread; }
        }

        public SEID CurrentUser
        {
            get { return mSeid; }
        }

        public RepId RepId
        {
            get { return mRepId; }
        }

        public string Organization
        {
            get { return mOrganization; }
        }

        public uint OrganizationId
        {
            get
            {
                return mOrganizationId;
            }
        }

        /// <summary>
        /// Returns an empty string, not null, when no user has been set.
        /// </summary>
        public string UserName
        {
            get
            {
                if (mSeid != null)
                    return mSeid.Data;

                return string.Empty;
            }
        }

        public string CurrentStatus
        {
            get { return mStatus.ToString(); }
        }

        /// <summary>
        /// The four timing properties return totals built up through the matching Add*Time methods,
        /// in the units the callers passed.
        /// </summary>
        public int DeserializationTime
        {
            get { return mDeserializationTime; }
        }

        public int MethodProcessTime
        {
            get { return mMethodProcessTime; }
        }

        public int SerializationTime
        {
            get { return mSerializationTime; }
        }

        public int CompressTime
        {
            get { return mCompressTime; }
        }

        public bool AbortedClientConnectionClosed
        {
            get { return mbAborted; }
        }

        internal string DescriptionForInternalMethod
        {
            get { return mDescriptionForInternalMethod; }
        }

        public Exception Error
        {
            get
            {
                return mError;
            }
        }

        public DateTime StartTime
        {
            get { return mStart; }
        }

        /// <summary>
        /// Wall-clock duration from the start time recorded at construction; an endDate 2.5 seconds
        /// after the start gives 2.5 seconds.
        /// </summary>
        public TimeSpan GetTime(DateTime endDate)
        {
            return endDate - mStart;
        }

        /// <summary>
        /// Returns the kernel plus user CPU time the calling thread has used since construction, in
        /// milliseconds. Both readings are FILETIME counts of 100-ns units, turned into DateTimes
        /// only so they can be subtracted. Example: kernel time grew by 20,000,000 units (2 s) and
        /// user time by 5,000,000 (0.5 s), giving 2500. Returns 0 off Windows, after a failed
        /// baseline read, or when the current read fails.
        /// </summary>
        public int GetThreadTime()
        {
            if (!PlatformIdentifier.IsWindows())
                return 0;

            if (!mGetThreadTimes)
                return 0;


            long newCreation;
            long newExit;
            long newKernel;
            long newUser;

            if (!GetThreadTimes(
                GetCurrentThread(),
                out newCreation,
                out newExit,
                out newKernel,
                out newUser))
            {
                return 0;
            }

            return (int)((DateTime.FromFileTime(newKernel) - DateTime.FromFileTime(mKernelInitTime)) +
                         (DateTime.FromFileTime(newUser) - DateTime.FromFileTime(mUserInitTime))).TotalMilliseconds;
        }

        public void SetAsAuthenticated()
        {
            mbIsAuthenticated = true;
        }

        public void SetCurrentUser(SEID seid)
        {
            mSeid = seid;
        }

        /// <summary>
        /// Overwrites the name, build number and retry flag set at Start and leaves every other
        /// field as it was.
        /// </summary>
        internal void Complete(
            PlasticMethods methodName,
            short clientBuildNumber,
            bool bIsMethodRetry
            )
        {
            mName = methodName;
            mClientBuildNumber = clientBuildNumber;
            mIsMethodRetry = bIsMethodRetry;
        }

        internal void SetDescriptionForInternalMethod(
            string desc)
        {
            mDescriptionForInternalMethod = desc;
        }

        internal void SetOrganization(
            string organization,
            uint orgId
            )
        {
            mOrganization = organization;
            mOrganizationId = orgId;
        }

        internal void SetRepId(
            RepId repId)
        {
            mRepId = repId;
        }

        internal void AddDeserializationTime(int msec)
        {
            mDeserializationTime += msec;
        }

        internal void AddSerializationTime(int msec)
        {
            mSerializationTime += msec;
        }

        internal void AddMethodProcessTime(int msec)
        {
            mMethodProcessTime += msec;
        }

        internal void AddCompressTime(int msec)
        {
            mCompressTime += msec;
        }

        internal void SetAborted()
        {
            mbAborted = true;
        }

        /// <summary>
        /// Keeps only the first error recorded for the call; later errors are dropped.
        /// </summary>
        internal void SetError(Exception ex)
        {
            if (mError != null)
                return;

            mError = ex;
        }

        internal void SetStatus(Status status)
        {
            mStatus = status;
        }

        /// <summary>
        /// Only ever sets the flag; nothing here clears it, so it survives a Fill.
        /// </summary>
        internal void SetSsl()
        {
            mIsSslCall = true;
        }

        /// <summary>
        /// Reads the baseline kernel and user times that GetThreadTime subtracts from; the creation
        /// and exit times are discarded. The platform and flag checks come before any kernel32
        /// call.
        /// </summary>
        void InitializeWindowsThreadUsage()
        {
            if (!PlatformIdentifier.IsWindows())
                return;

            if (!mGetThreadTimes)
                return;

            try
            {
                long CreationTime;
                long ExitTime;

                GetThreadTimes(
                    GetCurrentThread(),
                    out CreationTime,
                    out ExitTime,
                    out mKernelInitTime,
                    out mUserInitTime);
            }
            catch (Exception ex)
            {
                // swallow the exception and make sure we don't even try it again...
                // we don't want to throw errors just for reporting!

                mGetThreadTimes = false;

                LogManager.GetLogger(
                    "ChannelCall").ErrorFormat(
                    "Failed to invoke GetThreadTimes {0}",
                    ex.Message);
            }
        }

        /// <summary>
        /// Returns a pseudo-handle that always stands for the calling thread, so readings taken
        /// with it describe whichever thread makes the call.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetThreadTimes(IntPtr hThread,
                out long lpCreationTime, out long lpExitTime,
                out long lpKernelTime, out long lpUserTime);

        RepId mRepId = RepId.Invalid;
        /// <summary>
        /// Stays at Run until SetStatus changes it.
        /// </summary>
        Status mStatus = Status.Run;

        /// <summary>
        /// Static, so one failed baseline read turns off thread timing for every later call in the
        /// process.
        /// </summary>
        static bool mGetThreadTimes = true;

        PlasticMethods mName;
        string mDescriptionForInternalMethod;

        /// <summary>
        /// Shared counter behind RequestId; it is changed only through Interlocked.Increment.
        /// </summary>
        static long RequestCount = 0;

        long mRequestId;
        bool mIsTubeCall;
        bool mIsWebUICall;
        bool mIsMethodRetry;
        bool mIsLocalOnlyServer;
        bool mIsPlasticProtocolCall;
        bool mIsGitServerCall;
        bool mIsSslCall;
        bool mbAborted;

        string mClientAddress;
        short mClientBuildNumber;
        int mThread;
        SEID mSeid;
        bool mbIsAuthenticated;
        string mOrganization;
        uint mOrganizationId;

        DateTime mStart;

        int mDeserializationTime = 0;
        int mMethodProcessTime = 0;

        /// <summary>
        /// Baseline kernel and user times in 100-ns FILETIME units; they stay 0 when not read.
        /// </summary>
        long mKernelInitTime = 0;

        int mSerializationTime = 0;

        long mUserInitTime = 0;

        int mCompressTime = 0;

        Exception mError = null;

        /// <summary>
        /// Stage recorded through SetStatus; CurrentStatus reports it by name, for example "Send".
        /// </summary>
        public enum Status
        {
            None,
            SslAuth,
            Proto,
            Read,
            Run,
            Send
        }
    }

    /// <summary>
    /// Registry of in-flight calls keyed by managed thread id, so a thread can have at most one
    /// entry.
    /// </summary>
    internal class RunningMethodCalls
    {
        internal void Start(
            PlasticMethods methodName,
            string clientAddress,
            short clientBuildNumber,
            bool bIsTubeCall,
            bool bIsMethodRetry,
            bool bLocalOnlyServer,
            bool bIsPlasticProtocolCall,
            bool bIsGitServerCall,
            bool bIsWebUICall)
        {
            int currentThreadId = GetThreadId();

            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                // If this thread already has an entry because End has not yet been called, the
                // record is refilled rather than added again, since Dictionary.Add would throw on
                // a duplicate key.
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.Fill(
                        methodName,
                        clientAddress,
                        clientBuildNumber,
                        bIsTubeCall,
                        bIsMethodRetry,
                        bLocalOnlyServer,
                        bIsPlasticProtocolCall,
                        bIsGitServerCall,
                        bIsWebUICall
                    );
                    return;
                }

                // A new record takes its start time and thread id here, and its constructor reads
                // CPU baselines on this thread, so Start must run on the handling thread.
                PlasticMethodCall call = new PlasticMethodCall(
                    methodName,
                    clientAddress,
                    clientBuildNumber,
                    bIsTubeCall,
                    bIsMethodRetry,
                    bLocalOnlyServer,
                    bIsPlasticProtocolCall,
                    bIsGitServerCall,
                    bIsWebUICall,
                    currentThreadId,
                    DateTime.Now);

                mRunning.Add(currentThreadId, call);
            }
        }

        /// <summary>
        /// Updates the name, build number and retry flag of the current thread's call; does nothing
        /// if the thread has none.
        /// </summary>
        internal void Complete(
            PlasticMethods methodName,
            short clientBuildNumber,
            bool bIsMethodRetry)
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.Complete(
                        methodName,
                        clientBuildNumber,
                        bIsMethodRetry
                        );
                }
            }
        }

        internal void SetDescriptionForInternalMethod(
            string desc)
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.SetDescriptionForInternalMethod(desc);
                }
            }
        }

        /// <summary>
        /// Removes and returns the current thread's call, or null if there is none. After this, the
        /// per-thread setters on this thread do nothing until the next Start.
        /// </summary>
        internal PlasticMethodCall End()
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;

                int id = GetThreadId();
                if (mRunning.TryGetValue(id, out methodCall))
                {
                    mRunning.Remove(id);
                    return methodCall;
                }

                return null;
            }
        }

        internal void SetCurrentUser(SEID seid)
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.SetCurrentUser(seid);
                }
            }
        }

        internal void SetOrganization(
            string organization,
            uint orgId
            )
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.SetOrganization(organization, orgId);
                }
            }
        }

        internal void SetRepId(RepId repId)
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.SetRepId(repId);
                }
            }
        }

        /// <summary>
        /// Returns null when the thread has no registered call, and also when its call has no user
        /// yet.
        /// </summary>
        internal SEID GetCurrentUser()
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    return methodCall.CurrentUser;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns an empty string when the current thread has no registered call.
        /// </summary>
        internal string GetClientAddress()
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    return methodCall.ClientAddress;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Like the other flag getters in this class, returns false when the current thread has no
        /// registered call.
        /// </summary>
        internal bool IsTubeCall()
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    return methodCall.IsTubeCall;
                }

                return false;
            }
        }

        internal bool IsWebUICall()
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    return methodCall.IsWebUICall;
                }

                return false;
            }
        }

        internal bool IsMethodRetry()
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    return methodCall.IsMethodRetry;
                }

                return false;
            }
        }

        internal bool IsLocalOnlyServer()
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    return methodCall.IsLocalOnlyServer;
                }

                return false;
            }
        }

        internal bool IsPlasticProtocolCall()
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    return methodCall.IsPlasticProtocolCall;
                }

                return false;
            }
        }

        internal bool IsGitServerCall()
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    return methodCall.IsGitServerCall;
                }

                return false;
            }
        }

        internal void SetSslCall()
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.SetSsl();
                }
            }
        }

        /// <summary>
        /// The Add*Time methods sum repeated contributions; for example, two 15 ms deserializations
        /// leave 30. Time reported from a thread without an entry is lost.
        /// </summary>
        internal void AddDeserializationTime(int msec)
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.AddDeserializationTime(msec);
                }
            }
        }

        internal void AddSerializationTime(int msec)
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.AddSerializationTime(msec);
                }
            }
        }

        internal void AddMethodProcessTime(int msec)
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.AddMethodProcessTime(msec);
                }
            }
        }

        internal void AddCompressTime(int msec)
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.AddCompressTime(msec);
                }
            }
        }

        /// <summary>
        /// Builds a snapshot list under the lock. It holds the same PlasticMethodCall objects,
        /// whose fields can still change as their threads go on.
        /// </summary>
        internal List<PlasticMethodCall> GetRunningMethodCalls()
        {
            List<PlasticMethodCall> result = new List<PlasticMethodCall>();
            lock (mRunning)
            {
                result.AddRange(mRunning.Values);
            }
            return result;
        }

        /// <summary>
        /// Both the organization id and the repository must match. Calls that never had
        /// SetOrganization or SetRepId keep organization id 0 and RepId.Invalid.
        /// </summary>
        internal List<PlasticMethodCall> GetRunningMethodCallsForRepository(
            uint orgId,
            RepId repId
            )
        {
            List<PlasticMethodCall> result = new List<PlasticMethodCall>();

            lock (mRunning)
            {
                foreach (PlasticMethodCall methodCall in mRunning.Values)
                {
                    if (methodCall.OrganizationId != orgId)
                        continue;

                    if (!methodCall.RepId.Equals(repId))
                        continue;

                    result.Add(methodCall);
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up by an explicit thread id, so another thread can inspect a given worker's call;
        /// returns null if that thread has no entry.
        /// </summary>
        internal PlasticMethodCall GetMethodCallForThread(int thId)
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(thId, out methodCall))
                {
                    return methodCall;
                }

                return null;
            }
        }

        /// <summary>
        /// Only the first error per call is kept, because PlasticMethodCall.SetError ignores any
        /// later ones.
        /// </summary>
        internal void SetError(Exception ex)
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.SetError(ex);
                }
            }
        }

        internal void SetStatus(PlasticMethodCall.Status status)
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.SetStatus(status);
                }
            }
        }

        public void SetAsAuthenticated()
        {
            lock (mRunning)
            {
                PlasticMethodCall methodCall;
                if (mRunning.TryGetValue(GetThreadId(), out methodCall))
                {
                    methodCall.SetAsAuthenticated();
                }
            }
        }

        /// <summary>
        /// The managed thread id is the dictionary key, so every per-thread method here depends on
        /// being called on the thread that ran Start.
        /// </summary>
        int GetThreadId()
        {
            return System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Serves as both the store and the lock object for every method in this class.
        /// </summary>
        Dictionary<int, PlasticMethodCall> mRunning =
            new Dictionary<int, PlasticMethodCall>();
    }
}
