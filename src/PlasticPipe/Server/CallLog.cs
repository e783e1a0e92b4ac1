/*
 * Records the life of each server method call and reports it when it ends. Callers start a call
 * with one of the Start methods and attach details while it runs: user, organization, repository,
 * timings, status and errors. They finish it with EndMethod, which writes one line to the
 * "ChannelCall" log, invokes any registered telemetry callback, adds the call to the shared
 * MonitorStats and reports transferred bytes to any registered logger. Per-call state goes through
 * one lazily created instance and its RunningMethodCalls, and EndMethod does nothing when
 * RunningMethodCalls.End returns no call, so a Start method must come first.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    public class CallLog
    {
        /// <summary>
        /// Signature of the telemetry callback that EndMethod invokes with the finished call plus
        /// the connection id, protocol, byte counts and timings that EndMethod itself was given.
        /// </summary>
        public delegate void EndMethodCall(
            PlasticMethodCall methodCall,
            long conn, string protocol, long recvBytes, long recvTime, long sentBytes, long sendTime, long processMessageTime, long queuedTime);

        /// <summary>
        /// Receives per-call transferred byte counts; EndMethod calls it only for calls with a
        /// non-null organization, passing an empty user name when the call was not authenticated.
        /// </summary>
        public interface ITransferredBytesLogger
        {
            void Log(string organization, string user, RepId repId, ulong receivedBytes, ulong sentBytes);
        }
        internal static void AddDeserializationTime(int msec)
        {
            Get().mRunningMethods.AddDeserializationTime(msec);
        }

        internal static void AddMethodProcessTime(int msec)
        {
            Get().mRunningMethods.AddMethodProcessTime(msec);
        }

        internal static void SetAsAuthenticated()
        {
            Get().mRunningMethods.SetAsAuthenticated();
        }

        internal static void AddCompressTime(int msec)
        {
            Get().mRunningMethods.AddCompressTime(msec);
        }

        internal static void AddSerializationTime(int msec)
        {
            Get().mRunningMethods.AddSerializationTime(msec);
        }

        /// <summary>
        /// Looks the call up by the given thread's managed id rather than the caller's, so one
        /// thread can flag another thread's call; a thread with no recorded call is silently
        /// ignored.
        /// </summary>
        internal static void SetAborted(Thread t)
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.GetMethodCallForThread(t.ManagedThreadId);
            if (methodCall == null)
                return;

            methodCall.SetAborted();
        }

        internal static void SetStatus(PlasticMethodCall.Status status)
        {
            Get().mRunningMethods.SetStatus(status);
        }

        internal static void SetSsl()
        {
            Get().mRunningMethods.SetSslCall();
        }

        /// <summary>
        /// A null context clears both organization and user. Otherwise the organization is set with
        /// org id 0, and the user comes from the credentials, or is null when the context carries
        /// none.
        /// </summary>
        internal static void SetCallerInfo(ICmCallContextMessage cmCallContext)
        {
            if (cmCallContext == null)
            {
                SetOrganizationWithoutOrgId(null);
                SetCurrentUser(null);
                return;
            }

            SetOrganizationWithoutOrgId(cmCallContext.Organization);

            Credentials credentials = cmCallContext.UserCredentials;
            SetCurrentUser(credentials == null ? null : credentials.User);
        }

        /// <summary>
        /// Reverse lookup over the dictionary built in the constructor, so only an exact,
        /// case-sensitive member name matches: "GetObjectData" maps to that member, while
        /// "getobjectdata" or any unknown text maps to InternalUnknownYet.
        /// </summary>
        internal static PlasticMethods MethodNameFromString(string method)
        {
            PlasticMethods methodName;
            if (!Get().mStringToMethod.TryGetValue(method, out methodName))
                return PlasticMethods.InternalUnknownYet;

            return methodName;
        }

        /// <summary>
        /// Uses the dictionary indexer, so a value that is not a defined enum member throws
        /// KeyNotFoundException instead of returning a fallback.
        /// </summary>
        public static string MethodNameToString(PlasticMethods method)
        {
            return Get().mMethodToString[method];
        }

        /// <summary>
        /// Used when only the organization name is known; the organization id is recorded as 0.
        /// </summary>
        private static void SetOrganizationWithoutOrgId(string organization)
        {
            Get().mRunningMethods.SetOrganization(organization, 0);
        }

        /// <summary>
        /// Creates the single instance on first use and returns it on every later call. The monitor
        /// statistics live in a separate static field, not in this instance.
        /// </summary>
        static CallLog Get()
        {
            if (mInstance == null)
            {
                mInstance = new CallLog();
            }

            return mInstance;
        }

        /// <summary>
        /// Fills both lookup dictionaries from every enum value, so MethodNameToString and
        /// MethodNameFromString are inverses over the defined members.
        /// </summary>
        private CallLog()
        {
            foreach (PlasticMethods method in Enum.GetValues(typeof(PlasticMethods)))
            {
                string methodString = method.ToString();
                mMethodToString.Add(method, methodString);
                mStringToMethod.Add(methodString, method);
            }
        }

        /// <summary>
        /// Starts tracking before the request has been decoded: the name is InternalUnknownYet, the
        /// client build is -1 and the retry flag is false. If the name is still InternalUnknownYet
        /// when the call ends, EndMethod logs it as "Unknown-plasticproto" or "Unknown-remoting",
        /// depending on the protocol flag.
        /// </summary>
        public static void StartMethodNoNameYet(
            string clientAddress,
            bool bIsTubeCall,
            bool bLocalOnlyServer,
            bool bIsPlasticProtocolCall,
            bool bIsGitServerCall,
            bool bIsWebUICall,
            PlasticMethodCall.Status status)
        {
            PlasticMethods methodName = PlasticMethods.InternalUnknownYet;

            Get().mRunningMethods.Start(
                methodName,
                clientAddress,
                -1,
                bIsTubeCall,
                false, /* bIsMethodRetry */
                bLocalOnlyServer,
                bIsPlasticProtocolCall,
                bIsGitServerCall,
                bIsWebUICall);

            // The status is applied only after Start has registered the call.
            SetStatus(status);
        }

        public static void StartMethod(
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
            Get().mRunningMethods.Start(
                methodName,
                clientAddress,
                clientBuildNumber,
                bIsTubeCall,
                bIsMethodRetry,
                bLocalOnlyServer,
                bIsPlasticProtocolCall,
                bIsGitServerCall,
                bIsWebUICall);
        }

        /// <summary>
        /// Replication work is tracked under PlasticMethods.Internal. The description set right
        /// after Start is the text EndMethod logs in place of a method name.
        /// </summary>
        public static void StartReplicationMethod(
            string description,
            string clientAddress,
            short clientBuildNumber,
            bool bIsTubeCall,
            bool bIsMethodRetry,
            bool bLocalOnlyServer)
        {
            Get().mRunningMethods.Start(
                PlasticMethods.Internal,
                clientAddress,
                clientBuildNumber,
                bIsTubeCall,
                bIsMethodRetry,
                bLocalOnlyServer,
                true /*bIsPlasticProtocolCall*/,
                false /*bIsGitServerCall*/,
                false /*bIsWebUICall*/);

            Get().mRunningMethods.SetDescriptionForInternalMethod(description);
        }

        /// <summary>
        /// Tracked as an Internal call that is logged as "WebUI", with client build 0 and the tube,
        /// retry and local-only flags all false.
        /// </summary>
        public static void StartWebUiMethod(string clientAddress)
        {
            Get().mRunningMethods.Start(
                PlasticMethods.Internal,
                clientAddress,
                0,
                false,
                false,
                false,
                true,  /*bIsPlasticProtocolCall*/
                false, /*bIsGitServerCall*/
                true  /*bIsWebUICall*/);

            Get().mRunningMethods.SetDescriptionForInternalMethod("WebUI");
        }

        /// <summary>
        /// Same as StartWebUiMethod, but flagged as a Git server call instead of a WebUI call and
        /// logged as "GitServer".
        /// </summary>
        public static void StartGitServerMethod(string clientAddress)
        {
            Get().mRunningMethods.Start(
                PlasticMethods.Internal,
                clientAddress,
                0,
                false,
                false,
                false,
                true,  /*bIsPlasticProtocolCall*/
                true,  /*bIsGitServerCall*/
                false  /*bIsWebUICall*/);

            Get().mRunningMethods.SetDescriptionForInternalMethod("GitServer");
        }

        /// <summary>
        /// Passes the decoded method name, client build and retry flag to the running call once the
        /// request has been read far enough to know them.
        /// </summary>
        public static void CompleteMethodCall(
            PlasticMethods methodName,
            short clientBuildNumber,
            bool bIsMethodRetry)
        {
            Get().mRunningMethods.Complete(
                methodName, clientBuildNumber, bIsMethodRetry);
        }

        //call once we finished the method process (we know everything including error)
        public static void EndMethod(
            long conn,
            string protocol,
            long recvBytes,
            long recvTime,
            long sentBytes,
            long sendTime,
            long processMessageTime,
            long queuedTime)
        {
            // When End yields no call, nothing is logged, counted or reported.
            PlasticMethodCall methodCall = Get().mRunningMethods.End();
            if (methodCall == null)
                return;

            string methodString;
            // Chooses the logged name. Undecoded calls show their transport, Internal calls show
            // the description set by the Start method that created them, and all others use the
            // cached enum name.
            if (methodCall.Name == PlasticMethods.InternalUnknownYet)
            {
                methodString = methodCall.IsPlasticProtocolCall ?
                    "Unknown-plasticproto" : "Unknown-remoting";
            }
            else if (methodCall.Name == PlasticMethods.Internal)
            {
                methodString = methodCall.DescriptionForInternalMethod;
            }
            else
            {
                methodString = Get().mMethodToString[methodCall.Name];
            }

            // Retries are logged as "retry-" plus the raw enum name, which replaces any Internal
            // description: a retried replication call logs as "retry-Internal", not as its
            // description.
            string methodStringWithProps = methodCall.IsMethodRetry ?
                "retry-" + methodCall.Name.ToString() : methodString;

            if (methodCall.AbortedClientConnectionClosed)
                methodStringWithProps += " aborted - client conn closed";

            // Prefixes the organization when it is present, so organization "org1" and user
            // "user1" give "org1:user1".
            string userName = methodCall.UserName;
            if (!string.IsNullOrEmpty(methodCall.Organization))
                userName = methodCall.Organization + ":" + userName;

            // The telemetry callback runs before the log line is written. An exception thrown by
            // it therefore also skips the log line, the statistics and the byte report.
            if (Get().mEndMethodCallTelemetry != null)
            {
                Get().mEndMethodCallTelemetry.Invoke(
                    methodCall,
                    conn, protocol, recvBytes, recvTime, sentBytes, sendTime, processMessageTime, queuedTime);
            }

            //send to log
            Get().mCallLog.InfoFormat(
                "conn: {0,5} protocol:{1, -12} sec:{2,-4} recb:{3,8}|rect:{4,4}|sentb:{5, 8}|sendt:{6, 4}|queuedt:{7,8}|prt:{8,8}|th:{9,5}|dest:{10,4}|mt:{11,8}|sert:{12,4}|zip:{13,4}|cpu:{14,8}|{15,16}|user:{16}|{17}",
                conn,
                protocol,
                methodCall.IsSslCall ? "ssl" : "none",
                recvBytes,
                recvTime,
                sentBytes,
                sendTime,
                queuedTime,
                processMessageTime,
                methodCall.Thread,
                methodCall.DeserializationTime,
                methodCall.MethodProcessTime,
                methodCall.SerializationTime,
                methodCall.CompressTime,
                methodCall.GetThreadTime(),
                methodCall.IsTubeCall ? "tube" : methodCall.ClientAddress,
                userName,
                methodStringWithProps);

            //now add to stats so other process can access the stats
            mMonitorStats.Add(methodCall, (int)processMessageTime, (int)(recvTime + sendTime), DateTime.Now);

            // By here the call is already logged and added to MonitorStats, with
            // processMessageTime as processing time and recvTime plus sendTime as network time,
            // both truncated to int. The byte report additionally needs a non-null organization
            // (an empty one still passes this check) and a registered logger.
            if (methodCall.Organization == null)
                return;

            if (Get().mTransferredBytesLogger == null)
                return;

            Get().mTransferredBytesLogger.Log(
                methodCall.Organization,
                methodCall.IsAuthenticatedCall ? methodCall.UserName : string.Empty,
                methodCall.RepId,
                (ulong)recvBytes,
                (ulong)sentBytes);
        }

        /// <summary>
        /// GetLastHourData folds these in-progress calls into the hourly averages, using their
        /// elapsed time so far.
        /// </summary>
        public static List<PlasticMethodCall> GetRunningMethodCalls()
        {
            return Get().mRunningMethods.GetRunningMethodCalls();
        }

        public static List<PlasticMethodCall> GetRunningMethodCallsForRepository(uint orgId, RepId repId)
        {
            return Get().mRunningMethods.GetRunningMethodCallsForRepository(orgId, repId);
        }

        public static void SetCurrentUser(SEID seid)
        {
            Get().mRunningMethods.SetCurrentUser(seid);
        }

        public static bool IsLocalOnlyServer()
        {
            return Get().mRunningMethods.IsLocalOnlyServer();
        }

        public static bool IsPlasticProtocolCall()
        {
            return Get().mRunningMethods.IsPlasticProtocolCall();
        }

        public static bool IsGitServerCall()
        {
            return Get().mRunningMethods.IsGitServerCall();
        }

        public static void SetOrganization(
            string organization, uint orgId)
        {
            Get().mRunningMethods.SetOrganization(organization, orgId);
        }

        public static void SetRepId(RepId repId)
        {
            Get().mRunningMethods.SetRepId(repId);
        }

        public static SEID GetCurrentUser()
        {
            return Get().mRunningMethods.GetCurrentUser();
        }

        public static string GetClientAddress()
        {
            return Get().mRunningMethods.GetClientAddress();
        }

        public static bool IsTubeCall()
        {
            return Get().mRunningMethods.IsTubeCall();
        }

        public static bool IsWebUICall()
        {
            return Get().mRunningMethods.IsWebUICall();
        }

        public static bool IsMethodRetry()
        {
            return Get().mRunningMethods.IsMethodRetry();
        }

        /// <summary>
        /// Register a method to call once the transferred bytes during the method call will be available
        /// </summary>
        /// <param name="logger">The method that will be called</param>
        public static void RegisterTransferredBytesLogger(ITransferredBytesLogger logger)
        {
            // Replaces any earlier logger, and passing null turns the byte report off. The field
            // is volatile, so EndMethod running on other threads reads the latest reference.
            Get().mTransferredBytesLogger = logger;
        }

        /// <summary>
        /// Uses DateTime.Now both for the elapsed time of running calls and for advancing the
        /// hourly window.
        /// </summary>
        public static MonitorStats.Data GetLastHourData()
        {
            return mMonitorStats.GetLastHourData(
                GetRunningMethodCalls(), DateTime.Now);
        }

        public static MonitorStats.CurrentData GetLastMinuteData(DateTime now)
        {
            return mMonitorStats.GetCurrentData(now);
        }

        public static MonitorStats.MethodList GetLastMethodList(DateTime now)
        {
            return mMonitorStats.GetMethodList(now);
        }

        public static void SetError(Exception ex)
        {
            Get().mRunningMethods.SetError(ex);
        }

        /// <summary>
        /// Replaces any earlier callback; passing null turns telemetry off.
        /// </summary>
        public static void RegisterMethodCallTelemetryClient(EndMethodCall endMethodCallTelemetry)
        {
            Get().mEndMethodCallTelemetry = endMethodCallTelemetry;
        }

        readonly ILog mCallLog = LogManager.GetLogger("ChannelCall");
        readonly RunningMethodCalls mRunningMethods = new RunningMethodCalls();

        readonly Dictionary<PlasticMethods, string> mMethodToString = new Dictionary<PlasticMethods, string>();
        readonly Dictionary<string, PlasticMethods> mStringToMethod = new Dictionary<string, PlasticMethods>();

        static CallLog mInstance = null;

        /// <summary>
        /// Static and created with the type, so GetLastMinuteData and GetLastMethodList read it
        /// without touching the singleton instance.
        /// </summary>
        static MonitorStats mMonitorStats = new MonitorStats();

        /// <summary>
        /// Volatile because the Register methods write this reference and EndMethod reads it,
        /// possibly on different threads.
        /// </summary>
        volatile ITransferredBytesLogger mTransferredBytesLogger;

        volatile EndMethodCall mEndMethodCallTelemetry;
    }
}
