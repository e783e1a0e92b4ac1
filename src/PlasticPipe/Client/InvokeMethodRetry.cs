/*
 * Decides whether a failed remote call should be attempted again and how long to wait first. Each
 * call is classed as Read, Write or DontRetry, either by its method name or by its PlasticMethods
 * value. HandleRetry gives up on DontRetry, then asks HasToHandleSocketException whether the
 * exception is recoverable, then sleeps for a delay picked from a fixed table by the retry count.
 * A static RecentConnections table, stamped per host by AddRecentConnection, lets ordinary socket
 * failures be retried only if that host was reached in the last 10 seconds or a retry is already
 * under way. The caller owns retryCount; nothing here increments it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using PlasticPipe.PlasticProtocol.Messages;
using static PlasticPipe.PlasticProtocol.Client.StartSsl;
using static PlasticPipe.PlasticProtocol.Client.CapabilityNegotiation;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace PlasticPipe.Client
{
    internal static class InvokeMethodRetry
    {
        /// <summary>
        /// HandleRetry only treats DontRetry specially; Read and Write are both retried on the same
        /// terms.
        /// </summary>
        internal enum RetryType
        {
            DontRetry = 0,
            Read,
            Write
        };

        /// <summary>
        /// A true result means the wait has already been done on the calling thread and the call
        /// should be repeated. A false result means the caller should stop and surface the error.
        /// </summary>
        internal static bool HandleRetry(
            RetryType retryType,
            Exception e,
            string methodUrl,
            PlasticServer server,
            DnsResolveNameToIp dnsNameToIp,
            uint retryCount)
        {
            if (retryType == RetryType.DontRetry)
                return false;

            // A nonzero retryCount is passed as "retry in progress". After the first retry the
            // recency check no longer blocks further attempts.
            if (!HasToHandleSocketException(
                    methodUrl,
                    e,
                    server,
                    retryCount != 0,
                    dnsNameToIp))
                return false;

            // Ten waits, indexed by retryCount: 0 waits 2000 ms, 1 waits 5000 ms, 3 waits 10000
            // ms. Using every slot adds up to 29000 ms of sleeping.
            int[] retryWaitsMs = new int[] {
                2000, 5000, 1000, 10000, 1000, 2000, 1000, 1000, 5000, 1000 };

            // Once retryCount reaches 10 the table is exhausted and the call is given up, even for
            // an exception that would otherwise be retried.
            if (retryCount >= retryWaitsMs.Length)
            {
                mLog.InfoFormat("{0} retried {1} times and still can't connect. Failing. {2}",
                    methodUrl, retryCount, e.Message);
                return false;
            }

            mLog.InfoFormat("{0} waiting {1} ms before retrying the connection",
                methodUrl, retryWaitsMs[retryCount]);

            // Blocks the current thread for the whole delay; there is no cancellation here.
            System.Threading.Thread.Sleep(retryWaitsMs[retryCount]);
            return true;
        }

        /// <summary>
        /// Only logs; it does not touch the recent-connections table.
        /// </summary>
        internal static void NotifySuccess(string methodUrl, uint retryCount)
        {
            mLog.InfoFormat("{0} success after {1} retries", methodUrl, retryCount);
        }

        /// <summary>
        /// Name-based classification. Unlike the PlasticMethods overload, any name not listed here
        /// yields DontRetry.
        /// </summary>
        internal static RetryType GetMethodRetryType(string methodName)
        {
            switch (methodName)
            {
                case "GetChangesetsOnBranch": return RetryType.Read;
                case "ResolveChangeset": return RetryType.Read;
                case "GetUtcTimestamp": return RetryType.Read;
                case "StartImportPackage": return RetryType.Read;
                case "GetStatus": return RetryType.Read;
                case "GetPushedFileRevisions": return RetryType.Read;
                case "GetPackage": return RetryType.Read;
                case "GetBigPackage": return RetryType.Read;
                case "GetObjectData": return RetryType.Read;
                case "GetObjectsData": return RetryType.Read;
                case "NetworkBenchmarkDownload": return RetryType.Read;
                case "GetCloudRoleUrl": return RetryType.Read;
                case "GetCloudStorageConfiguration": return RetryType.Read;
                case "ContactServer": return RetryType.Read;
                case "GetRepositoryList": return RetryType.Read;
                case "GetReplicationSyncStatus": return RetryType.Read;
                case "NetworkBenchmarkUpload": return RetryType.Write;
                case "SendPackage": return RetryType.Write;
                case "SendBigPackage": return RetryType.Write;
                case "KeepTransactionAlive": return RetryType.Read;
                case "RestoreTransactionAlive": return RetryType.Read;
                case "ReplicationSetObjectData": return RetryType.Write;
                case "ImportPackage": return RetryType.Write;
                case "Finish": return RetryType.Write;
                case "StartGetPackage": return RetryType.Write;
                case "SetObjectData": return RetryType.Write;
                case "SetObjectsData": return RetryType.Write;
                case "GetRevisionsInfo": return RetryType.Read;
                case "ResolveRevSpec": return RetryType.Read;
                case "GetTriggerList": return RetryType.Read;
                case "GetRepositoryInfo": return RetryType.Read;
                case "GetChangesetTree": return RetryType.Read;
                case "ExecuteSimpleQuery": return RetryType.Read;
            }

            return RetryType.DontRetry;
        }

        /// <summary>
        /// Enum-based classification. Only the explicit list below returns DontRetry; the default
        /// branch makes every other method, including ones not named anywhere, a Read.
        /// </summary>
        internal static RetryType GetMethodRetryType(PlasticMethods method)
        {
            switch (method)
            {
                case PlasticMethods.GetChangesetsOnBranch:
                case PlasticMethods.ResolveChangeset:
                case PlasticMethods.GetUtcTimestamp:
                case PlasticMethods.StartImportPackage:
                case PlasticMethods.GetStatus:
                case PlasticMethods.GetPushedFileRevisions:
                case PlasticMethods.GetPackage:

                case PlasticMethods.GetObjectData:
                case PlasticMethods.GetObjectsData:

                case PlasticMethods.NetworkBenchmarkDownload:
                case PlasticMethods.GetCloudRoleUrl:
                case PlasticMethods.GetCloudStorageConfiguration:
                case PlasticMethods.ContactServer:

                case PlasticMethods.GetRepositoryList:
                case PlasticMethods.GetReplicationSyncStatus:
                    return RetryType.Read;

                case PlasticMethods.NetworkBenchmarckUpload:
                case PlasticMethods.SendPackage:
                    return RetryType.Write;

                case PlasticMethods.KeepTransactionAlive:
                case PlasticMethods.RestoreTransactionAlive:
                    return RetryType.Read;

                case PlasticMethods.ReplicationSetObjectData:
                case PlasticMethods.ImportPackage:
                case PlasticMethods.Finish:
                case PlasticMethods.StartGetPackage:
                case PlasticMethods.SetObjectData:
                case PlasticMethods.SetObjectsData:
                case PlasticMethods.NotifyCloudTransferredSize:
                    return RetryType.Write;

                    //Those are not workspace server calls, but maybe we can consider retrying them
                case PlasticMethods.GetRevisionsInfo:
                case PlasticMethods.ResolveRevSpec:
                case PlasticMethods.GetTriggerList:
                case PlasticMethods.GetRepositoryInfoByRepId:
                case PlasticMethods.GetRepositoryInfoByName:
                case PlasticMethods.GetChangesetTree:
                case PlasticMethods.ExecuteSimpleQuery:
                    return RetryType.Read;

                // These calls are never retried by HandleRetry, whatever the exception.
                case PlasticMethods.CreateRepository:
                case PlasticMethods.AddRepository:
                case PlasticMethods.DeleteRepository:
                case PlasticMethods.RenameRepository:
                case PlasticMethods.RepCommitTransaction:
                case PlasticMethods.RepRollbackTransaction:
                case PlasticMethods.CreateBranch:
                case PlasticMethods.CreateBranchWithUtcTicks:
                case PlasticMethods.DeleteBranch:
                case PlasticMethods.RenameBranch:
                case PlasticMethods.UpdateBranchHead:
                case PlasticMethods.CreateTrigger:
                case PlasticMethods.DeleteTrigger:
                case PlasticMethods.UpdateTrigger:
                case PlasticMethods.ExecuteAfterTrigger:
                case PlasticMethods.CreateLink:
                case PlasticMethods.DeleteLink:
                case PlasticMethods.RenameLink:
                case PlasticMethods.LinkObjects:
                case PlasticMethods.LinkObjectsWithUtcTimeTicks:
                case PlasticMethods.UnlinkObjects:
                case PlasticMethods.CreateAttribute:
                case PlasticMethods.DeleteAttribute:
                case PlasticMethods.RenameAttribute:
                case PlasticMethods.AddAttributesToObjects:
                case PlasticMethods.DeleteAttributeFromObject:
                case PlasticMethods.UpdateLicense:
                case PlasticMethods.CreateMarker:
                case PlasticMethods.CreateMarkerWithUtcTimeTicks:
                case PlasticMethods.DeleteMarker:
                case PlasticMethods.RenameMarker:
                case PlasticMethods.MarkChangeset:
                case PlasticMethods.Lock:
                case PlasticMethods.Unlock:
                case PlasticMethods.CreateReview:
                case PlasticMethods.DeleteReview:
                case PlasticMethods.EditReview:
                case PlasticMethods.CreateComment:
                case PlasticMethods.DeleteComment:
                case PlasticMethods.EditComment:
                case PlasticMethods.RemoveFilesData:
                case PlasticMethods.TryCheckIn:
                case PlasticMethods.CheckIn:
                case PlasticMethods.CheckInChangedTree:
                case PlasticMethods.UpdateObject:
                case PlasticMethods.MergeTo:
                case PlasticMethods.ArchiveData:
                case PlasticMethods.UnarchiveData:
                case PlasticMethods.DeleteChangeset:
                case PlasticMethods.ResetRepositoryDateIfEmpty:
                case PlasticMethods.LockItems:
                case PlasticMethods.UnlockItems:
                case PlasticMethods.SetPermissions:
                case PlasticMethods.RemovePermissions:
                case PlasticMethods.RemoveInheritance:
                case PlasticMethods.AddInheritance:
                case PlasticMethods.ReplaceInheritance:
                case PlasticMethods.SetOwner:
                case PlasticMethods.ActivateUser:
                case PlasticMethods.DeactivateUser:
                case PlasticMethods.CreateSecuredPath:
                case PlasticMethods.UpdateSecuredPath:
                case PlasticMethods.DeleteSecuredPath:
                case PlasticMethods.Cancel:
                case PlasticMethods.FilterBranchesCandidates:
                case PlasticMethods.StartFetch:
                case PlasticMethods.StartPush:
                case PlasticMethods.MoveChangeset:
                case PlasticMethods.ExecuteAdminCommand:
                case PlasticMethods.FwdContactServer:
                case PlasticMethods.FwdInstallServerCertificate:
                case PlasticMethods.FwdSetServerEncryption:
                case PlasticMethods.FwdTryRepCommitTransaction:
                case PlasticMethods.FwdTryRepRollbackTransaction:
                case PlasticMethods.FwdTryGetChangesetInfoByNumber:
                case PlasticMethods.FwdTryExecuteAfterTrigger:
                case PlasticMethods.FwdTryImportPackage:
                case PlasticMethods.FwdTryGetBigPackage:
                case PlasticMethods.FwdTrySendBigPackage:
                case PlasticMethods.FwdTryReplicationSetObjectData:
                case PlasticMethods.FwdTryGetStatus:
                case PlasticMethods.FwdTryCancel:
                case PlasticMethods.FwdTryFinish:
                case PlasticMethods.AddLockRule:
                case PlasticMethods.CreateCodeReviewComment:
                case PlasticMethods.CreateCodeReviewCommentReply:
                case PlasticMethods.SetCodeReviewCommentAppliedInChangeset:
                    return RetryType.DontRetry;
                // Any enum value not matched above falls here and is therefore eligible for retry.
                default:
                    return RetryType.Read;
            }
        }

        /// <summary>
        /// Stamps the host with the current Environment.TickCount, overwriting any earlier stamp.
        /// IsLastConnectionRecent later measures elapsed time from this stamp.
        /// </summary>
        internal static void AddRecentConnection(string host)
        {
            mRecentConnections.Add(host);
        }

        /// <summary>
        /// The checks run in a fixed order. A StartSslException is retried only for cloud servers,
        /// and an EofException always. An IOException must wrap a SocketException or the retry is
        /// refused. A CannotNegotiateException depends on recency, and any other non-socket
        /// exception is refused. For socket errors, a reset or aborted connection is always
        /// retried, then a changed DNS address, and finally recency decides.
        /// </summary>
        static bool HasToHandleSocketException(
            string methodUrl,
            Exception e,
            PlasticServer server,
            bool bRetryInProgress,
            DnsResolveNameToIp dnsNameToIp)
        {
            if (e is StartSslException) {
                bool shouldRetry = server.IsCloud;

                mLog.DebugFormat(
                    "HasToHandleSocketException. StartSslException caught.{0} retry: {1}.",
                    shouldRetry ? "Will" : "Aborting",
                    methodUrl);

                return shouldRetry;
            }

            if (e is PlasticBinaryReader.EofException) {
                mLog.DebugFormat(
                    "HasToHandleSocketException. EofException caught.Will retry: {0}", methodUrl);
                return true;
            }

            // e is replaced by its inner SocketException, so the checks below inspect the socket
            // error rather than the IO wrapper.
            if (e is System.IO.IOException) {
                if (!(e.InnerException is SocketException)) {
                    mLog.DebugFormat(
                        "HasToHandleSocketException. IOException doesn't wrap a SocketException: {0}. Aborting retry",
                        e.Message);
                    return false;
                }

                e = e.InnerException;
            }

            if (e is CannotNegotiateException) {
                mLog.DebugFormat(
                    "HasToHandleSocketException. CannotNegotiateException caught.Will check retry: {0}", methodUrl);
                return IsLastConnectionRecent(server.Host, methodUrl, mRecentConnections, bRetryInProgress);
            }

            if (!(e is SocketException))
            {
                mLog.DebugFormat(
                    "HasToHandleSocketException. Exception is not a SocketException: {0}. Aborting retry",
                    e.Message);
                return false;
            }

            // The socket's ErrorCode is read as a SocketError value so it can be matched against
            // the enum.
            SocketError socketError = (SocketError)(e as SocketException).ErrorCode;

            mLog.DebugFormat(
                "HasToHandleSocketException. SocketError: {0}. Exception: {1}",
                socketError, e.Message);

            if (IsSocketClosed(socketError))
                return true;

            // A null resolver skips the DNS check; otherwise a host whose resolved address has
            // changed is retried regardless of recency.
            if (dnsNameToIp != null &&
                dnsNameToIp.IpChanged(server.Host))
                return true;

            return IsLastConnectionRecent(server.Host, methodUrl, mRecentConnections, bRetryInProgress);
        }

        /// <summary>
        /// Once a retry is in progress this returns true without consulting the table. For example,
        /// retryCount 3 always passes this gate.
        /// </summary>
        static bool IsLastConnectionRecent(
            string server,
            string methodUrl,
            RecentConnections recentConnections,
            bool bRetryInProgress)
        {
            if (bRetryInProgress)
                return true;

            // A host that was never added to the table gives false, so a first-ever failure of
            // this kind is not retried.
            bool bRecent = recentConnections.IsLastConnectionRecent(server);

            if (!bRecent)
                mLog.DebugFormat(
                    "{0}. Host not found but won't retry because the last successful connection is too old",
                    methodUrl);

            return bRecent;
        }

        /// <summary>
        /// Only ConnectionAborted and ConnectionReset count as a closed socket. They are retried
        /// without any recency or DNS check.
        /// </summary>
        static bool IsSocketClosed(SocketError socketError)
        {
            SocketError[] aAbortRetrySocketErrors = {
                SocketError.ConnectionAborted,
                SocketError.ConnectionReset,
            };

            return Array.IndexOf(aAbortRetrySocketErrors, socketError) >= 0;
        }

        /// <summary>
        /// Maps host names to the TickCount of their last recorded connection. Every read and write
        /// happens under mLock, so concurrent calls are serialized.
        /// </summary>
        class RecentConnections
        {
            internal void Add(string server)
            {
                lock (mLock)
                {
                    if (mRecentConnections.ContainsKey(server))
                    {
                        mRecentConnections[server] = Environment.TickCount;
                        return;
                    }

                    mRecentConnections.Add(server, Environment.TickCount);
                }
            }

            internal bool IsLastConnectionRecent(string server)
            {
                lock (mLock)
                {
                    long lastUse;
                    if (mRecentConnections.TryGetValue(server, out lastUse))
                    {
                        // Example: a stamp of 100000 read at tick 107500 gives 7500 ms, which is
                        // under 10000 and so recent; read at tick 110000 it gives exactly 10000,
                        // which is not recent.
                        long msSinceLastConnection = Environment.TickCount - lastUse;
                        if (msSinceLastConnection >= RecentConnectionRange)
                        {
                            mLog.InfoFormat(
                                "The connection to server {0} was not used during {1} ms",
                                server, msSinceLastConnection);
                        }

                        return msSinceLastConnection < RecentConnectionRange;
                    }

                    return false;
                }
            }

            object mLock = new object();
            /// <summary>
            /// Window in milliseconds; an elapsed time equal to it already counts as too old.
            /// </summary>
            const long RecentConnectionRange = 10000;
            Dictionary<string, long> mRecentConnections = new Dictionary<string, long>();
        }

        /// <summary>
        /// One table shared by every caller in the process, so a connection recorded from one call
        /// affects retry decisions for all others to the same host.
        /// </summary>
        static RecentConnections mRecentConnections = new RecentConnections();
        
        static ILog mLog = LogManager.GetLogger("InvokeMethodRetry");
    }
}
