/*
 * Sends one remote method call over a pooled plastic-protocol connection and reads back either a
 * response or a server exception. InvokeMethod times the call and hands it to
 * SendAndWaitWithRetry, which repeats SendAndWait while InvokeMethodRetry allows it or while a
 * cloud organization has moved. SendAndWait gets a connection (new ones first go through SSL setup
 * or capability negotiation). It writes the full call context on a new connection and later only
 * the changes to it, then the method byte and the message, and reads a response code. A version
 * exception makes it tell the server to discard what this pass wrote, lower the message versions
 * and resend on the same connection. Each connection records the call-context values already sent,
 * and injected interfaces cache per-server SSL mode and message versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

using PlasticPipe.Client;
using PlasticPipe.PlasticProtocol.Messages;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

using static PlasticPipe.Client.InvokeMethodRetry;

namespace PlasticPipe.PlasticProtocol.Client
{
  public class ClientTransport
  {
    /// <summary>
    /// Builds the transport with a ConnectionCreator that shares the same DNS resolver; that
    /// resolver is also handed to InvokeMethodRetry.HandleRetry when retries are decided.
    /// </summary>
    public static ClientTransport Create(
        ISslSupportByServer support,
        ICallCtxMsgVersionSupportedByServer ctxMsgVersionSupport,
        FlexibleBufferPool lz4BufferPool,
        DnsResolveNameToIp dnsNameToIp,
        int connTimeoutMsec,
        IResolveCloudServer resolveCloudServer)
    {
      return new ClientTransport(
          new ConnectionCreator(dnsNameToIp),
          dnsNameToIp,
          support,
          new CallCtxMessageObjCreator(),
          ctxMsgVersionSupport,
          lz4BufferPool,
          connTimeoutMsec,
          resolveCloudServer);
    }

    /// <summary>
    /// Test factory with no SSL cache, DNS resolver, context-version cache or cloud resolver, and a
    /// zero connection timeout; without the version cache every message keeps its default version
    /// unless the server rejects it during the call.
    /// </summary>
    public static ClientTransport CreateForTesting(
        IConnectionCreator connCreator,
        FlexibleBufferPool lz4BufferPool)
    {
      return new ClientTransport(
            connCreator,
          null,
          new CallCtxMessageObjCreator(),
          lz4BufferPool,
          0,
          null);
    }

    /// <summary>
    /// Test factory with a cloud resolver but no LZ4 buffer pool and no SSL cache, so any SSL
    /// connection starts with SslSupportedByServer.Unknown.
    /// </summary>
    public static ClientTransport CreateForTestingWithResolveCloudServer(
        IConnectionCreator connCreator,
        IResolveCloudServer resolveCloudServer)
    {
      return new ClientTransport(
            connCreator,
          null,
          new CallCtxMessageObjCreator(),
          null,
          0,
          resolveCloudServer);
    }

    /// <summary>
    /// Test factory that lets the caller supply the message factory and the version cache, so
    /// version downgrades and their caching can be observed.
    /// </summary>
    public static ClientTransport CreateForTesting(
        IConnectionCreator connCreator,
        ICallCtxMsgObjCreator creator,
        ICallCtxMsgVersionSupportedByServer ctxMsgVersionSupport,
        FlexibleBufferPool lz4BufferPool)
    {
      return new ClientTransport(
          connCreator,
          null,
          null,
          creator,
          ctxMsgVersionSupport,
          lz4BufferPool,
          0,
          null);
    }

    /// <summary>
    /// Test factory that takes an SSL cache, so the remoting/upgrade choice in StartSslConnection
    /// can be steered.
    /// </summary>
    public static ClientTransport CreateForTesting(
        IConnectionCreator connCreator,
        ISslSupportByServer sslSupport,
        FlexibleBufferPool lz4BufferPool)
    {
      return new ClientTransport(
          connCreator,
          sslSupport,
          new CallCtxMessageObjCreator(),
          lz4BufferPool,
          0,
          null);
    }

    /// <summary>
    /// Becomes true the first time HandleRetry accepts a retry, and nothing here resets it.
    /// </summary>
    public bool IsInMethodRetryForTesting()
    {
      return mbIsInMethodRetryForTesting;
    }

    /// <summary>
    /// One per connection: the transaction, security context, import author and credentials the
    /// server was last given on that connection. GetChangesInCallContext compares the current
    /// values against it so that only differences are sent. Every read and write takes mSyncLock.
    /// </summary>
    public class CallContextDataSentToServer
    {
      public CallContextDataSentToServer(
          Guid trId,
          CmCallContext.SecurityContext securityCtx,
          Credentials creds,
          string importAuthor)
      {
        mSentTransaction = trId;
        mSentSecurityCtx = securityCtx;
        mSentCredentials = creds;
        mImportAuthor = importAuthor;
      }

      /// <summary>
      /// Compares the current transaction of CmCallContext.Current with the one last sent.
      /// </summary>
      internal bool TransactionChanged()
      {
        lock (mSyncLock)
        {
          return CmCallContext.Current.GetCurrentTransaction()
              != mSentTransaction;
        }
      }

      /// <summary>
      /// The security context and import author count as one change, because ISecCtxChange carries
      /// both of them together.
      /// </summary>
      internal bool SecurityCtxChanged()
      {
        lock (mSyncLock)
        {
          return CmCallContext.ForTransport.GetSecurityContext()
              != mSentSecurityCtx ||
              CmCallContext.ForTransport.GetImportAuthor()
              != mImportAuthor;
        }
      }

      /// <summary>
      /// Same reference gives false. When nothing was sent yet, any non-null creds give true. Null
      /// creds after some were sent give false, so the server keeps the earlier ones. Otherwise
      /// mode, user data and password are compared: the same mode and user with a new password
      /// gives true.
      /// </summary>
      internal bool CredentialsChanged(Credentials creds)
      {
        lock (mSyncLock)
        {
          if (creds == mSentCredentials)
            return false;

          if (mSentCredentials == null)
            return true;

          if (creds == null)
            return false;

          return mSentCredentials.Mode != creds.Mode
              || mSentCredentials.User.Data != creds.User.Data
              || mSentCredentials.User.Password != creds.User.Password;
        }
      }

      /// <summary>
      /// Called as soon as the transaction change message is built, before it is serialized.
      /// </summary>
      internal void Update(Guid trId)
      {
        lock (mSyncLock)
        {
          mSentTransaction = trId;
        }
      }

      /// <summary>
      /// Records the security context and import author as one pair, matching SecurityCtxChanged.
      /// </summary>
      internal void Update(
          CmCallContext.SecurityContext securityCtx,
          string importAuthor)
      {
        lock (mSyncLock)
        {
          mSentSecurityCtx = securityCtx;
          mImportAuthor = importAuthor;
        }
      }

      /// <summary>
      /// Stores the reference, so a later call with the same Credentials object gives no change.
      /// </summary>
      internal void Update(Credentials creds)
      {
        lock (mSyncLock)
        {
          mSentCredentials = creds;
        }
      }

      Guid mSentTransaction;
      CmCallContext.SecurityContext mSentSecurityCtx;
      Credentials mSentCredentials;
      string mImportAuthor;
      object mSyncLock = new object();
    }

    /// <summary>
    /// Connection used by this transport, which carries its call-context record and a stack of
    /// streams. IsNewlyCreated tells whether negotiation and a full call context are still needed.
    /// StackStream wraps the current stream, which is how SSL is layered on.
    /// </summary>
    public interface IPlasticProtocolClientConnection : IClientConnection
    {
      void SetCallContextSentToServer(
          Guid currentTransaction,
          CmCallContext.SecurityContext securityCtx,
          Credentials creds,
          string importAuthor);

      CallContextDataSentToServer GetCallContext();

      bool IsNewlyCreated();

      void StackStream(Func<Stream, Stream> CreateStreamAction);

      PlasticBinaryReader GetReader();

      PlasticBinaryWriter GetWriter();
    }

    /// <summary>
    /// Cache of the highest version a server accepts for the full call-context message and for each
    /// change-message type. It is filled from version exceptions and read before serializing.
    /// </summary>
    public interface ICallCtxMsgVersionSupportedByServer
    {
      bool GetChgMsgSupportedVersion(
        PlasticServer server,
        ChangeInCallContext msgType,
        out byte version);

      void SetChgMsgSupportedVersion(
        PlasticServer server,
        ChangeInCallContext msgType,
        byte version);

      bool GetCallContextMsgSupportedVersion(
        PlasticServer server,
        out byte version);

      void SetCallContextMsgSupportedVersion(
        PlasticServer server,
        byte version);
    }

    /// <summary>
    /// Remembers per server which SSL start-up worked, so later new connections skip the failed
    /// attempt.
    /// </summary>
    public interface ISslSupportByServer
    {
      SslSupportedByServer Get(PlasticServer server);
      void Set(PlasticServer server, SslSupportedByServer support);
    }

    /// <summary>
    /// TryResolve gives the host and port for a cloud organization.
    /// OrganizationMigratedToNewLocation is called on migration or on a DNS failure, so the next
    /// TryResolve looks the location up again.
    /// </summary>
    public interface IResolveCloudServer
    {
      bool TryResolve(
        PlasticServer server,
        out string host,
        out int port,
        out string error);

      void OrganizationMigratedToNewLocation(string organization);
    }

    /// <summary>
    /// RemotingSsl stacks SSL on the raw stream before negotiating. UpgradeToSsl negotiates in
    /// plain form and switches through NegotiateStartSsl. Unknown tries remoting first and falls
    /// back to upgrade.
    /// </summary>
    public enum SslSupportedByServer
    {
      RemotingSsl,
      UpgradeToSsl,
      Unknown,
    }

    /// <summary>
    /// Passes null for the DNS resolver and the context-version cache.
    /// </summary>
    private ClientTransport(
        IConnectionCreator connCreator,
        ISslSupportByServer sslSupport,
        ICallCtxMsgObjCreator ctxMsgCreator,
        FlexibleBufferPool lz4BufferPool,
        int connTimeoutMsec,
        IResolveCloudServer resolveCloudServer)
      : this(
            connCreator,
            null,
            sslSupport,
            ctxMsgCreator,
            null,
            lz4BufferPool,
            connTimeoutMsec,
            resolveCloudServer)
    {
    }

    private ClientTransport(
        IConnectionCreator connCreator,
        DnsResolveNameToIp dnsNameToIp,
        ISslSupportByServer sslSupport,
        ICallCtxMsgObjCreator ctxMsgCreator,
        ICallCtxMsgVersionSupportedByServer ctxMsgSupport,
        FlexibleBufferPool lz4BufferPool,
        int connTimeoutMsec,
        IResolveCloudServer resolveCloudServer)
    {
      mConnectionCreator = connCreator;
      mDnsNameToIp = dnsNameToIp;
      mSslSupport = sslSupport;
      mCtxMsgCreator = ctxMsgCreator;
      mCtxMsgVersionSupport = ctxMsgSupport;
      mLz4BufferPool = lz4BufferPool;
      mConnTimeoutMsec = connTimeoutMsec;
      mResolveCloudServer = resolveCloudServer;
    }

    /// <summary>
    /// The response object is filled in place by deserialization. The elapsed time is logged in the
    /// finally block, so failed calls are timed too.
    /// </summary>
    public void InvokeMethod(
        PlasticServer server,
        PlasticMethods method,
        Credentials creds,
        INetworkMessage msg,
        INetworkMessage response)
    {
      int dStart = Environment.TickCount;

      try
      {
        SendAndWaitWithRetry(
            server,
            method,
            creds,
            msg,
            response,
            mLz4BufferPool,
            mConnTimeoutMsec,
            mResolveCloudServer);
      }
      finally
      {
        mLog.DebugFormat("prt:{0, 8}|{1, -30}|{2}",
            Environment.TickCount - dStart,
            method,
            server.OriginalUrl);
      }
    }

    /// <summary>
    /// Totals over every call made through this transport, taken from mTotalTraffic, which
    /// SendAndWait updates in its finally block.
    /// </summary>
    public ulong GetSentBytes()
    {
      return (ulong)mTotalTraffic.GetTotal().SentBytes;
    }

    public ulong GetRecvBytes()
    {
      return (ulong)mTotalTraffic.GetTotal().RecvBytes;
    }

    /// <summary>
    /// Each pass is one full SendAndWait. Only retries accepted by HandleRetry increase
    /// uRetryCount; a migration exception goes straight to the next pass without counting.
    /// </summary>
    void SendAndWaitWithRetry(
        PlasticServer server,
        PlasticMethods method,
        Credentials creds,
        INetworkMessage msg,
        INetworkMessage response,
        FlexibleBufferPool lz4BufferPool,
        int connTimeoutMsec,
        IResolveCloudServer resolveCloudServer)
    {
      uint uRetryCount = 0;
      // Stays true once a write-type method is retried. GetConnection then refuses a reused pooled
      // connection and throws SocketError.TryAgain, which sends the loop round again until a newly
      // created connection is obtained.
      bool tryRetryWrite = false;

      while (true)
      {
        try
        {
          SendAndWait(server, method, creds, msg, response, tryRetryWrite,
              lz4BufferPool, connTimeoutMsec, resolveCloudServer);

          InvokeMethodRetry.AddRecentConnection(server.Host);

          // The success notice is keyed by "url.method", the same key passed to HandleRetry, and
          // is sent only after at least one retry.
          if (uRetryCount > 0)
          {
            InvokeMethodRetry.NotifySuccess(
                server.OriginalUrl + "." + method.ToString(),
                uRetryCount);
          }

          break;
        }
        catch (CmOrganizationMigratedException e)
        {
          mLog.InfoFormat("Organization migrated to new location. Will try to find " +
            "the new location by repeating the method: {0}", e.Organization);

          // Drops the cached location of the organization named by the exception, so the next
          // DoGetConnection resolves it again.
          resolveCloudServer.OrganizationMigratedToNewLocation(e.Organization);
          continue;
        }
        catch (Exception e)
        {
          // A DNS failure for a cloud server also clears the cached organization location before
          // the retry decision, so any retry resolves the address again.
          if (e is DnsResolveNameToIp.PlasticDnsSocketException && server.IsCloud)
          {
            mLog.InfoFormat("Can't resolve the IP for cloud server organization {0}. " +
              "Will clean up the cached organization information to force  to retrieve " +
              "it again in the next call. {1}",
              server.Organization, e.Message);

            resolveCloudServer.OrganizationMigratedToNewLocation(
              server.Organization);
          }

          RetryType retryType = InvokeMethodRetry.GetMethodRetryType(method);
          string serverMethod = server.OriginalUrl + "." + method.ToString();

          // A plain throw keeps the original stack trace of the failed call.
          if (!InvokeMethodRetry.HandleRetry(
            retryType, e, serverMethod, server, mDnsNameToIp, uRetryCount))
            throw;

          mbIsInMethodRetryForTesting = true;

          if (retryType == RetryType.Write)
            tryRetryWrite = true;

          uRetryCount++;
        }
      }
    }

    /// <summary>
    /// Sends on one connection until a response or a non-version error arrives. Each pass writes
    /// the full context (if needed), the context changes, the method byte and the message. A
    /// version exception makes the pass discard its bytes on the server side and resend with lower
    /// versions. The finally block records traffic, logs statistics and releases the connection.
    /// </summary>
    void SendAndWait(
        PlasticServer plasticServer,
        PlasticMethods method,
        Credentials creds,
        INetworkMessage msg,
        INetworkMessage response,
        bool bRetryWriteMethod,
        FlexibleBufferPool lz4BufferPool,
        int connTimeoutMsec,
        IResolveCloudServer resolveCloudServer)
    {
      PlasticStopwatch swCall = PlasticStopwatch.StartNew();
      // Collected across passes: once a change type is rejected, every later pass serializes that
      // type at the server's maximum version.
      List<CmCallContextChangeVersionNotSupportedException> unsupportedChanges =
        new List<CmCallContextChangeVersionNotSupportedException>();
      CmCallContextMessageVersionNotSupportedException ctxVersionExc = null;
      // Built only once per call. GetChangesInCallContext already marks the changes as sent, so
      // computing it again on a resend would find nothing and drop them.
      List<ICtxChangeMsg> changesOnCallCtx = null;
      IPlasticProtocolClientConnection conn = null;
      CallStats statsAtStart;
      Traffic trafficAtStart;
      long totalPreviousCallsMsec = 0;
      long totalAfterCallMsec = 0;
      bool bIsNewConn;
      // Measures client-side time before each request leaves. It is stopped at each flush and
      // restarted on the next pass, adding up in totalPreviousCallsMsec.
      PlasticStopwatch swPreviousCall = PlasticStopwatch.StartNew();

      try
      {
        conn = GetConnection(plasticServer, bRetryWriteMethod,
            lz4BufferPool, connTimeoutMsec, resolveCloudServer,
            out trafficAtStart, out statsAtStart, out bIsNewConn);
      }
      catch (Exception e)
      {
        mLog.ErrorFormat("Exception obtaining connection to {0}. {1}", plasticServer.OriginalUrl, e.Message);

        // conn is still null whenever GetConnection throws, because the out value is never
        // assigned. GetConnection cancels a new connection whose setup failed.
        if (conn != null)
          conn.Cancel();

        throw;
      }

      try
      {
        while (true)
        {
          swPreviousCall.RestartIfNotRunning();

          // Writer byte count before this pass. The difference at the discard step is what this
          // pass wrote: for example, 1000 before and 1120 after means 120 bytes to discard.
          int iPreviousBytesWritten = conn.GetWriter().GetWrittenBytes();

          if (bIsNewConn)
          {
            // Runs on a new connection, and again when the server rejects the context message
            // version, since bIsNewConn is set back to true then.
            SendCallContextOnConnectionCreation(
                plasticServer, creds, conn, ctxVersionExc);
            bIsNewConn = false;
          }

          if (changesOnCallCtx == null)
            changesOnCallCtx = GetChangesInCallContext(creds, conn);

          SerializeChangesInCallContext(
              plasticServer, conn.GetWriter(), changesOnCallCtx, unsupportedChanges);

          conn.GetWriter().WriteByte((byte)method);
          msg.Serialize(conn.GetWriter());

          // Serialization time only: pass time minus socket send time and minus LZ4 compression
          // time since the call started.
          totalPreviousCallsMsec += swPreviousCall.Stop() -
            (conn.GetSentMsec() - statsAtStart.SentMsec) -
            (GetLz4Times.FromWriterCompressMsec(conn.GetWriter())
            - statsAtStart.CompressMsec);

          conn.GetWriter().Flush();

          byte bResponseCode = SafeReadByteResponseCode(
            conn.GetReader(), plasticServer, method);

          // Success keeps the code byte's low nibble as the first byte of the response data;
          // otherwise the byte and what follows encode an exception.
          if (IsSuccessfulResponse(bResponseCode))
          {
            PlasticStopwatch swAfterCall = PlasticStopwatch.StartNew();

            long iRecvStart = conn.GetRecvMsec();
            long lz4UncompressStart = GetLz4Times.FromWriterUncompressMsec(conn.GetWriter());

            SafeDeserializeResponse(
                conn.GetReader(), bResponseCode, response, plasticServer, method);

            // Deserialization time only: wall time minus receive time and LZ4 decompression time
            // spent during it.
            totalAfterCallMsec += swAfterCall.Stop() -
              (conn.GetRecvMsec() - iRecvStart) -
              (GetLz4Times.FromWriterUncompressMsec(conn.GetWriter()) -
               lz4UncompressStart);

            return;
          }

          Exception e = SafeDeserializeException(
              bResponseCode, conn.GetReader(), plasticServer, method);

          if (IsVersionException(e))
          {
            mLog.DebugFormat("Version exception invoking {0}. {1}",
                method, e.Message);

            // On a connection whose stream stack includes SSL, no discard-and-resend is tried: the
            // connection is cancelled and the version error is thrown.
            if (StreamStack.ContainsSslStream(conn.GetReader()))
            {
              conn.Cancel();
              throw e;
            }

            // Writes the discard sequence and the byte count of this pass, then flushes, before
            // anything is sent again on the same stream.
            SendMessageToDiscardPendingInput(
                conn.GetWriter(),
                conn.GetWriter().GetWrittenBytes() - iPreviousBytesWritten);

            conn.GetWriter().Flush();

            var ex = e as CmCallContextChangeVersionNotSupportedException;

            // A rejected change type is downgraded on the next pass through
            // SerializeChangesInCallContext.
            if (ex != null)
            {
              unsupportedChanges.Add(ex);
            }
            else if (e is CmCallContextMessageVersionNotSupportedException)
            {
              // Makes the next pass resend the full context, using the maximum version carried in
              // this exception.
              bIsNewConn = true;
              ctxVersionExc = e as CmCallContextMessageVersionNotSupportedException;
            }
            else
            {
              // An unsupported method version or a missing method cannot be fixed by resending.
              // The method is attached to the exception for the caller.
              if (e is MethodVersionNotSupportedException)
              {
                MethodVersionNotSupportedException unsupported = (MethodVersionNotSupportedException)e;
                unsupported.SetMethod(method);
              }

              throw e;
            }

            continue;
          }

          // A migrated organization's connection is cancelled before rethrowing, and
          // SendAndWaitWithRetry then resolves the new location.
          if (e is CmOrganizationMigratedException)
            conn.Cancel();

          throw e;
        }
      }
      finally
      {
        // conn is never null here, because a failed GetConnection rethrows before this try starts.
        // EndCall works out this call's traffic from the snapshot taken in GetConnection.
        mTotalTraffic.EndCall(conn, trafficAtStart);
        CallStats callStatsAtEnd = CallStatsFromConnection(conn);

        // Columns are per-call deltas of bytes and milliseconds sent and received, then total
        // time, pre-send time, post-receive time, LZ4 time, URL and method.
        mCallLog.DebugFormat(
            "protocol:{0, -12} sec:{1,-4} sentb:{2, 8}|sendt:{3, 4}|recb:{4,8}|rect:{5,4}|prt:{6,8}|sert:{7,4}|dest:{8,4}|zip:{9,4}|{10,16}|{11}",
            "plasticproto",
            plasticServer.Protocol,
            callStatsAtEnd.SentBytes - statsAtStart.SentBytes,
            callStatsAtEnd.SentMsec - statsAtStart.SentMsec,
            callStatsAtEnd.RecvBytes - statsAtStart.RecvBytes,
            callStatsAtEnd.RecvMsec - statsAtStart.RecvMsec,
            swCall.Stop(),
            totalPreviousCallsMsec,
            totalAfterCallMsec,
            (callStatsAtEnd.CompressMsec - statsAtStart.CompressMsec) +
            (callStatsAtEnd.UncompressMsec - statsAtStart.UncompressMsec),
            plasticServer.OriginalUrl,
            method);

        // Called even after Cancel, on every path out of the call.
        conn.Release();
      }
    }

    /// <summary>
    /// High bit clear means success: 0x05 &gt;&gt; 7 is 0, so success; 0x85 &gt;&gt; 7 is 1, so
    /// error.
    /// </summary>
    static bool IsSuccessfulResponse(byte responseCode)
    {
      return (responseCode >> 7) == 0 ? true : false;
    }

    /// <summary>
    /// These four exception types are handled inside SendAndWait (resend or enriched rethrow). All
    /// other server exceptions are thrown as they are.
    /// </summary>
    static bool IsVersionException(Exception e)
    {
      return e is MethodVersionNotSupportedException
          || e is MethodNotFoundException
          || e is CmCallContextChangeVersionNotSupportedException
          || e is CmCallContextMessageVersionNotSupportedException;
    }

    /// <summary>
    /// Adds the inner exception's message to the log, then rethrows so retry handling sees the
    /// original failure.
    /// </summary>
    byte SafeReadByteResponseCode(
        PlasticBinaryReader reader, PlasticServer plasticServer, PlasticMethods method)
    {
      try
      {
        return reader.ReadByte();
      }
      catch (Exception e)
      {
        string message = e.Message;
        if (e.InnerException != null)
          message += " - Inner Exception = " + e.InnerException.Message;

        mLog.ErrorFormat("There was a problem reading response code for {0} from {1}. {2}",
            method.ToString(), plasticServer.OriginalUrl, message);
        throw;
      }
    }

    void SafeDeserializeResponse(
        PlasticBinaryReader reader, byte responseCode,
        INetworkMessage response, PlasticServer plasticServer, PlasticMethods method)
    {
      try
      {
        // Pushes the low nibble back so Deserialize reads it as the first byte of the response.
        reader.AddPeekByte((byte)(responseCode & 0x0F));
        response.Deserialize(reader);
      }
      catch (Exception e)
      {
        mLog.ErrorFormat("There was a problem deserializing method response for {0} from {1}. {2}",
            method.ToString(), plasticServer.OriginalUrl, e.Message);
        throw;
      }
    }

    static Exception SafeDeserializeException(
        byte responseCode, PlasticBinaryReader reader, PlasticServer plasticServer, PlasticMethods method)
    {
      try
      {
        // The response code is passed as well as the reader, since it is part of the error
        // encoding.
        return ExceptionSerialization.DeserializeErrorResponse(
            responseCode, reader);
      }
      catch (Exception e)
      {
        mLog.ErrorFormat("There was a problem deserializing exception response for {0} from {1}. {2}",
            method.ToString(), plasticServer.OriginalUrl, e.Message);
        throw;
      }
    }

    /// <summary>
    /// Takes the traffic and statistics snapshots before any negotiation, so negotiation bytes
    /// count toward this call. A reused connection is returned as it is, unless a write retry needs
    /// a fresh one. A new connection is set up with SSL or plain negotiation and is cancelled if
    /// setup throws.
    /// </summary>
    IPlasticProtocolClientConnection GetConnection(
        PlasticServer plasticServer,
        bool bRetryWriteMethod,
        FlexibleBufferPool lz4BufferPool,
        int connTimeoutMillisec,
        IResolveCloudServer resolveCloudServer,
        out Traffic trafficAtStart,
        out CallStats callStatsAtStart,
        out bool bIsNewlyCreated)
    {
      IPlasticProtocolClientConnection conn =
        DoGetConnection(plasticServer, mConnectionCreator, connTimeoutMillisec,
          resolveCloudServer);

      callStatsAtStart = CallStatsFromConnection(conn);
      trafficAtStart = mTotalTraffic.BeginCall(conn);

      if (!conn.IsNewlyCreated())
      {
        if (bRetryWriteMethod)
        {
          mLog.InfoFormat("Trying to connect to {0} with RetryWrite set obtained an "
              + "existing connection. Will cancel it and retry again", plasticServer.OriginalUrl);

          conn.Cancel();

          SocketException e = new SocketException(
              (int)SocketError.TryAgain);
          throw e;
        }

        bIsNewlyCreated = false;
        return conn;
      }

      try
      {
        // StartSslConnection may replace conn through ref, so the returned connection can differ
        // from the one first obtained.
        if (UseSsl(plasticServer))
          StartSslConnection(plasticServer, bRetryWriteMethod,
              lz4BufferPool, connTimeoutMillisec, resolveCloudServer, ref conn);
        else
          CapabilityNegotiation.Negotiate(
              plasticServer, conn, bRetryWriteMethod, lz4BufferPool);
      }
      catch
      {
        conn.Cancel();
        throw;
      }

      bIsNewlyCreated = true;
      return conn;
    }

    /// <summary>
    /// For a cloud server, the resolved host and port are written into plasticServer before the
    /// pool is asked. Pool results that are not plastic-protocol connections are released and
    /// rejected.
    /// </summary>
    static IPlasticProtocolClientConnection DoGetConnection(
      PlasticServer plasticServer,
      IConnectionCreator connCreator,
      int connTimeoutMillisec,
      IResolveCloudServer resolveCloudServer)
    {
      if (resolveCloudServer != null && plasticServer.IsCloud)
      {
        string host;
        int port;
        string error;

        if (!resolveCloudServer.TryResolve(plasticServer, out host, out port, out error))
          throw new CmException("CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION",
              plasticServer.OriginalUrl, error);

        plasticServer.SetHostAndPortForCloudServer(host, port);
      }

      IClientConnection conn = ClientConnectionPool.GetConnection(
        plasticServer, connCreator, connTimeoutMillisec);

      if (!(conn is IPlasticProtocolClientConnection))
      {
        conn.Release();
        throw new Exception(string.Format("Unable to create a Plastic Protocol connection to {0}", plasticServer.OriginalUrl));
      }

      return conn as IPlasticProtocolClientConnection;
    }

    /// <summary>
    /// The Int64 count follows the fixed discard sequence.
    /// </summary>
    static void SendMessageToDiscardPendingInput(
        PlasticBinaryWriter writer, long bytesToDiscard)
    {
      writer.WriteBytes(InputDiscarder.DiscardSequence);
      writer.WriteInt64(bytesToDiscard);
      mLog.DebugFormat("SendMessageToDiscardPendingInput - "
          + "{0} bytes", bytesToDiscard);
    }

    static bool UseSsl(PlasticServer plasticServer)
    {
      return plasticServer.Protocol == PlasticProtocols.SslProtocol
        || plasticServer.Protocol == PlasticProtocols.SslUdtProtocol;
    }

    /// <summary>
    /// Version choice: a rejection's maximum version is used and cached; otherwise a cached version
    /// is used; otherwise the message keeps its default. The values recorded as sent are read back
    /// from ctxMsg, so they match exactly what was serialized.
    /// </summary>
    void SendCallContextOnConnectionCreation(
      PlasticServer server,
      Credentials creds,
      IPlasticProtocolClientConnection conn,
      CmCallContextMessageVersionNotSupportedException ctxVersionException)
    {
      ICmCallContextMessage ctxMsg = mCtxMsgCreator.CreateCtxMsg();

      ctxMsg.Initialize(
        CmCallContext.Current.GetCurrentTransaction(),
        CmEnvironment.MachineName,
        server.Organization,
        CmCallContext.ForTransport.GetSecurityContext(),
        creds,
        CmCallContext.Current.GetVersion(),
        mAssemblyVersion,
        CmCallContext.ForTransport.GetImportAuthor());

      if (ctxVersionException != null)
      {
        ctxMsg.SetVersion(ctxVersionException.MaxVersionSupported);

        if (mCtxMsgVersionSupport != null)
          mCtxMsgVersionSupport.SetCallContextMsgSupportedVersion(
              server, ctxVersionException.MaxVersionSupported);
      }
      else
      {
        byte version;
        if (mCtxMsgVersionSupport != null &&
               mCtxMsgVersionSupport.GetCallContextMsgSupportedVersion(
                 server, out version))
          ctxMsg.SetVersion(version);
      }

      ctxMsg.Serialize(conn.GetWriter());
      mLog.Debug("CmCallContext sent to server on connection creation");

      conn.SetCallContextSentToServer(ctxMsg.CurrentTransaction,
          ctxMsg.SecurityCtx,
          ctxMsg.UserCredentials,
          ctxMsg.ImportAuthor);
    }

    /// <summary>
    /// Checks the transaction, then the security context, then the credentials, and that order is
    /// kept on the wire. Each record is updated as soon as its change message is built.
    /// </summary>
    List<ICtxChangeMsg> GetChangesInCallContext(
        Credentials creds,
        IPlasticProtocolClientConnection conn)
    {
      List<ICtxChangeMsg> changes = new List<ICtxChangeMsg>();

      if (conn.GetCallContext().TransactionChanged())
      {
        ITransactionCtxChange changeMsg = mCtxMsgCreator.CreateTransCtxChangeMsg();
        changeMsg.SetTransactionId(CmCallContext.Current.GetCurrentTransaction());

        mLog.InfoFormat("CmCallContext CurrentTransaction changed and will be sent to " +
            "server {0}", changeMsg.GetTransactionId());

        conn.GetCallContext().Update(changeMsg.GetTransactionId());

        changes.Add(changeMsg);
      }

      if (conn.GetCallContext().SecurityCtxChanged())
      {
        ISecCtxChange changeMsg = mCtxMsgCreator.CreateSecurityCtxChangeMsg();
        changeMsg.SetSecurityCtx(
            CmCallContext.ForTransport.GetSecurityContext(),
            CmCallContext.ForTransport.GetImportAuthor());

        mLog.InfoFormat("CmCallContext SecurityCtx changed and will be sent to server [{0}]." +
            " Author: [{1}]",
            changeMsg.GetSecurityCtx(),
            CmCallContext.ForTransport.GetImportAuthor());

        conn.GetCallContext().Update(
            changeMsg.GetSecurityCtx(),
            changeMsg.GetImportAuthor());

        changes.Add(changeMsg);
      }

      if (conn.GetCallContext().CredentialsChanged(creds))
      {
        ICredsCtxChange changeMsg = mCtxMsgCreator.CreateCredsCtxChangeMsg();
        changeMsg.SetUserCredentials(creds);

        mLog.InfoFormat("CmCallContext UserCredentials changed and will be sent to server {0} {1}",
            changeMsg.GetUserCredentials().Mode,
            changeMsg.GetUserCredentials().User.Data);

        conn.GetCallContext().Update(changeMsg.GetUserCredentials());

        changes.Add(changeMsg);
      }

      return changes;
    }

    /// <summary>
    /// Each change goes out as a 0 byte, its type byte, and the message at the chosen version. The
    /// version is picked the same way as for the full context message: rejection maximum (cached),
    /// then cached value, then default.
    /// </summary>
    void SerializeChangesInCallContext(
      PlasticServer server,
      PlasticBinaryWriter writer,
      List<ICtxChangeMsg> changes,
      List<CmCallContextChangeVersionNotSupportedException> exceptions)
    {
      foreach (ICtxChangeMsg change in changes)
      {
        writer.WriteByte(0);
        writer.WriteByte((byte)change.GetType());

        CmCallContextChangeVersionNotSupportedException exc =
            CmCallContextChangeVersionNotSupportedException.Get(
              change.GetType(), exceptions);

        if (exc != null)
        {
          change.SetVersion(exc.MaxVersionSupported);

          if (mCtxMsgVersionSupport != null)
            mCtxMsgVersionSupport.SetChgMsgSupportedVersion(
              server, change.GetType(), exc.MaxVersionSupported);
        }
        else
        {
          byte version;
          if (mCtxMsgVersionSupport != null && mCtxMsgVersionSupport.GetChgMsgSupportedVersion(
                server, change.GetType(), out version))
            change.SetVersion(version);
        }

        change.Serialize(writer);
      }
    }

    /// <summary>
    /// Snapshot of the connection's running counters. SendAndWait subtracts the snapshot taken at
    /// start from the one taken at end to get per-call values.
    /// </summary>
    internal struct CallStats
    {
      internal long SentBytes;
      internal long RecvBytes;
      internal long SentMsec;
      internal long RecvMsec;
      internal long CompressMsec;
      internal long UncompressMsec;
    }

    static CallStats CallStatsFromConnection(IPlasticProtocolClientConnection conn)
    {
      CallStats res;

      res.SentBytes = conn.GetSentBytes();
      res.RecvBytes = conn.GetRecvBytes();

      res.SentMsec = conn.GetSentMsec();
      res.RecvMsec = conn.GetRecvMsec();

      GetLz4Times.FromWriter(
        conn.GetWriter(),
        out res.CompressMsec,
        out res.UncompressMsec);

      return res;
    }

    /// <summary>
    /// conn is passed by ref because the Unknown path can cancel it and fetch another. Exceptions
    /// other than StartSslException propagate to GetConnection, which cancels whichever connection
    /// conn holds at that moment.
    /// </summary>
    void StartSslConnection(
        PlasticServer plasticServer,
        bool bRetryWriteMethod,
        FlexibleBufferPool lz4BufferPool,
        int connTimeoutMillisec,
        IResolveCloudServer resolveCloudServer,
        ref IPlasticProtocolClientConnection conn)
    {
      SslSupportedByServer support = GetSslSupportedByServer(mSslSupport,
          plasticServer);

      switch (support)
      {
        case SslSupportedByServer.RemotingSsl:
          {
            StartRemotingSsl(plasticServer, conn, bRetryWriteMethod, lz4BufferPool);
            break;
          }

        case SslSupportedByServer.UpgradeToSsl:
          {
            CapabilityNegotiation.NegotiateStartSsl(
                plasticServer, conn, bRetryWriteMethod, lz4BufferPool);

            break;
          }

        // After a remoting failure, the replacement connection is negotiated and UpgradeToSsl is
        // cached only if it is newly created. A reused pooled connection is returned without
        // either step.
        case SslSupportedByServer.Unknown:
          {
            try
            {
              StartRemotingSsl(plasticServer, conn, bRetryWriteMethod, lz4BufferPool);
              SetSslSupportedByServer(mSslSupport, plasticServer, SslSupportedByServer.RemotingSsl);
            }
            catch (StartSsl.StartSslException)
            {
              mLog.ErrorFormat(
                  "Failed to negotiate remoting SSL with {0}. Will try starting "
                  + "a TCP connection then switching to SSL", plasticServer.OriginalUrl);

              conn.Cancel();

              conn = DoGetConnection(plasticServer, mConnectionCreator, connTimeoutMillisec, resolveCloudServer);

              if (conn.IsNewlyCreated())
              {
                try
                {
                  CapabilityNegotiation.NegotiateStartSsl(
                    plasticServer, conn, bRetryWriteMethod, lz4BufferPool);
                }
                catch (StartSsl.StartSslException)
                {
                  conn.Cancel();
                  throw;
                }

                SetSslSupportedByServer(
                  mSslSupport, plasticServer, SslSupportedByServer.UpgradeToSsl);
              }
            }

            break;
          }
      }
    }

    /// <summary>
    /// The SSL stream is stacked before capability negotiation, so the negotiation itself travels
    /// over SSL.
    /// </summary>
    void StartRemotingSsl(
        PlasticServer plasticServer,
        IPlasticProtocolClientConnection conn,
        bool bRetryWriteMethod,
        FlexibleBufferPool lz4BufferPool)
    {
      conn.StackStream(
          delegate (Stream s)
          {
            return StartSsl.Start(plasticServer, s);
          });

      CapabilityNegotiation.Negotiate(
          plasticServer, conn, bRetryWriteMethod, lz4BufferPool);
    }

    /// <summary>
    /// With no cache, every new SSL connection starts as Unknown and tries remoting SSL first.
    /// </summary>
    static SslSupportedByServer GetSslSupportedByServer(
        ISslSupportByServer support, PlasticServer server)
    {
      if (support == null)
        return SslSupportedByServer.Unknown;

      return support.Get(server);
    }

    static void SetSslSupportedByServer(
        ISslSupportByServer support,
        PlasticServer server,
        SslSupportedByServer supportedByServer)
    {
      if (support == null)
        return;

      support.Set(server, supportedByServer);
    }

    readonly IConnectionCreator mConnectionCreator;
    readonly DnsResolveNameToIp mDnsNameToIp;

    readonly ICallCtxMsgVersionSupportedByServer mCtxMsgVersionSupport;
    /// <summary>
    /// MinorRevision of this assembly's version, sent in every full call-context message.
    /// </summary>
    static short mAssemblyVersion =
      (short)typeof(ClientTransport).Assembly.GetName().Version.MinorRevision;

    /// <summary>
    /// mLog holds per-call timing, retries and errors; mCallLog holds the detailed per-call
    /// statistics line.
    /// </summary>
    static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
    static readonly ILog mCallLog = LogManager.GetLogger("ChannelCall");

    ulong mTotalSentBytes = 0;
    ulong mTotalRecvBytes = 0;

    /// <summary>
    /// Adds up the per-call traffic from BeginCall/EndCall; GetSentBytes and GetRecvBytes read its
    /// totals.
    /// </summary>
    PlasticPipe.Client.ClientTransportTotalTraffic mTotalTraffic =
      new PlasticPipe.Client.ClientTransportTotalTraffic();

    readonly FlexibleBufferPool mLz4BufferPool;

    readonly int mConnTimeoutMsec;
    readonly IResolveCloudServer mResolveCloudServer;

    /// <summary>
    /// Creates the full context message and the three kinds of change message; a test factory can
    /// swap it.
    /// </summary>
    ICallCtxMsgObjCreator mCtxMsgCreator;
    bool mbIsInMethodRetryForTesting;

    readonly ISslSupportByServer mSslSupport;
  }
}
