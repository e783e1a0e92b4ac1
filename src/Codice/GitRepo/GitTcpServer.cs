/*
 * Runs a TCP listener for the Git protocol on a background thread and passes each accepted
 * connection to the thread pool. Start records the port and launches the accept loop. Stop sets a
 * shared flag and stops the listener; the blocking accept then throws, and the loop sees the flag
 * and ends. Each connection is served by Server.Serve over one network stream, used for both input
 * and output. The connection is then held open for a bounded time until the client closes it, and
 * finally disconnected.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.GitRepo
{
  public class GitTcpServer
  {
    public static void Start(long port)
    {
      mPort = port;

      mThread = new Thread(RunThread);
      mThread.IsBackground = true;
      mThread.Start();
    }

    /// <summary>
    /// If the listener does not exist yet, the method returns early. The flag is already set, so
    /// the accept loop ends at its first check once the listener is created. The join waits at most
    /// 100 ms.
    /// </summary>
    public static void Stop()
    {
      mStop = true;

      if (mListener == null)
        return;

      if (!PlatformIdentifier.IsWindows())
        mListener.Server.Shutdown(SocketShutdown.Both);

      mListener.Stop();

      mThread.Join(CLOSE_GIT_SERVER_WAIT);
      mThread = null;
    }

    static void RunThread()
    {
      try
      {
        LogManager.SetThreadContextProperty(
            "ThreadId",
            "GitTcpServer-" +
            Thread.CurrentThread.ManagedThreadId.ToString());

        mListener = new TcpListener(IPAddress.Any, (int)mPort);
        mListener.Start();

        mLog.DebugFormat(
            "GitTcpServer listening on port [{0}]",
            mPort);

        while (!mStop)
        {
          TcpClient incomingClient;

          try
          {
            // Once Stop has stopped the listener, this call throws. The catch logs the error and
            // continues, and the while condition then sees mStop and leaves the loop.
            incomingClient = mListener.AcceptTcpClient();
          }
          catch (Exception e)
          {
            mLog.ErrorFormat(
                "GitTcpServer error in accept {0}",
                e.Message);

            mLog.DebugFormat(
                "StackTrace: {0}", e.StackTrace);

            continue;
          }

          // Accepting continues at once; each client is served on a pool thread, which owns
          // closing it.
          ThreadPool.QueueUserWorkItem(Serve, incomingClient);
        }
      }
      catch (Exception e)
      {
        mLog.ErrorFormat(
            "Error in git protocol gitserver thread: {0}", e.Message);
        mLog.DebugFormat(
            "StackTrace: {0}", e.StackTrace);
      }
    }

    static void Serve (object state)
    {
      try
      {
        LogManager.SetThreadContextProperty(
            "ThreadId",
            "GitServerRequest-" +
            Thread.CurrentThread.ManagedThreadId.ToString());

        TcpClient client = (TcpClient)state;

        string clientAddress = string.Empty;

        // According to MSDN, it is not necessary to dispose the network stream
        // as the socket is already been using it. Anyway, let's
        // reinforce that when client and connection are done, we need
        // to dispose the network stream.
        NetworkStream stream = client.GetStream();

        try
        {
          clientAddress = GetClientAddress(client);
          Server.Serve(stream, stream, clientAddress);

          // Flushing first makes sure every response byte is written before the close wait begins.
          stream.Flush();

          WaitForGitClientToEnd(client.Client, clientAddress);
        }
        finally
        {
          mLog.DebugFormat("Closing git client connection ({0})", clientAddress);
          client.Client.Disconnect(DO_NOT_REUSE_SOCKET);

          stream.Close();
        }
      }
      catch (Exception e)
      {
        mLog.ErrorFormat("GitTcpServer caught an error: {0}", e.Message);
        mLog.DebugFormat("StackTrace: {0}", e.StackTrace);
      }
    }

    static void WaitForGitClientToEnd(
        Socket client, string clientAddress)
    {
      // Sends a one-byte probe every 200 ms for up to MAX_GIT_CLIENT_WAIT (10000 ms). After the
      // client closes, Send throws and the catch logs how long the wait took. If the client stays
      // open, the loop ends after about 10 s without a log line. unchecked keeps the elapsed time
      // right when TickCount wraps.
      int startTime = Environment.TickCount;

      try
      {
        // This is a hack. Waiting for the Client remoteclose message takes like 4 sec
        while (unchecked(Environment.TickCount - startTime) < MAX_GIT_CLIENT_WAIT)
        {
          client.Send(POLL_BUFFER, POLL_BUFFER.Length, SocketFlags.None);
          Thread.Sleep(200);
        }
      }
      catch
      {
        mLog.DebugFormat(
            "Waited {0} ms for git socket client to be closed",
            unchecked(Environment.TickCount - startTime));
      }
    }

    static string GetClientAddress(TcpClient cli)
    {
      // Returns empty when the remote end point is not an IPEndPoint or has no address.
      IPEndPoint endPoint = cli.Client.RemoteEndPoint as IPEndPoint;

      if (endPoint == null)
        return string.Empty;

      if (endPoint.Address != null)
        return endPoint.Address.ToString();

      return string.Empty;
    }

    static bool mStop = false;
    static long mPort = INVALID_PORT_NUMER;

    static TcpListener mListener;
    static Thread mThread;

    static byte[] POLL_BUFFER = new byte[1];

    static ILog mLog = LogManager.GetLogger("Git");

    const long INVALID_PORT_NUMER = -1;
    const int MAX_GIT_CLIENT_WAIT = 10000;
    const int CLOSE_GIT_SERVER_WAIT = 100;

    const bool DO_NOT_REUSE_SOCKET = true;
  }
}
