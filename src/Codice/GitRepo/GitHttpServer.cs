/*
 * Runs a background HTTP server for git clients on one configured port. Each request names a
 * repository; it must be exported and, when basic authentication is configured, the caller must
 * have permission before the request goes to Server.ServeRPC. Start and Stop share static state
 * with the listener thread: the port, the listener, the stop flag and the thread itself. Start
 * must run before Stop; Stop closes the listener so that the blocking accept loop can end.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using System.Security.Claims;

using Codice.LogWrapper;
using Codice.CM.Common;

using Codice.GitRepo.Config;
using static Codice.GitRepo.ValidateUser;
using LibGit2Sharp;
using Codice.Foreign;

namespace Codice.GitRepo
{
    public class GitHttpServer
    {
        public static void Start(long port)
        {
            // The port is stored before the thread starts because RunThread reads mPort to build
            // the listener prefix.
            mPort = port;

            mThread = new Thread(RunThread);
            mThread.IsBackground = true;
            mThread.Start();
        }

        public static void Stop()
        {
            mStop = true;

            // Returns early if the listener was never created or has already stopped listening;
            // mThread is then left as it is.
            if (mListener == null || !mListener.IsListening)
                return;

            mListener.Close();

            try
            {
                mListener.Stop();
            }
            catch (System.ObjectDisposedException ex)
            {
                mLog.WarnFormat("GitHttpServer httplistener Stop: already disposed. {0}", ex.Message);
            }

            mListener.Abort();

            // Waits at most 100 ms for the loop to end and then drops the thread reference whether
            // or not it has ended.
            mThread.Join(100);
            mThread = null;
        }

        /// <summary>
        /// Accepts requests one at a time on this thread, so a slow request delays every request
        /// queued behind it. Any exception, including the one GetContext throws once Stop closes
        /// the listener, ends the loop and is logged by the outer catch.
        /// </summary>
        static void RunThread()
        {
            try
            {
                LogManager.SetThreadContextProperty("ThreadId",
                    "GitHttpServer-" + Thread.CurrentThread.ManagedThreadId.ToString());

                mListener = new HttpListener();

                // The configuration is read once, so changing the authentication setting only
                // takes effect after a restart.
                bool bForceAuth = GitServerConf.GetConfiguration().UseHttpBasicAuthentication;
                if (bForceAuth)
                {
                    mListener.AuthenticationSchemeSelectorDelegate = SelectAuthenticationScheme;
                }

                string sPrefix = string.Format("http://+:{0}/", mPort);

                mListener.Prefixes.Add(sPrefix);

                mLog.DebugFormat("GitHttpServer going to use prefix [{0}]", sPrefix);

                mListener.Start();

                while (!mStop)
                {
                    HttpListenerContext ctx = mListener.GetContext();

                    // Covers a GetContext call that returns after Stop has closed the listener.
                    if (!mListener.IsListening)
                    {
                        mLog.Debug("GitHttpServer exiting");
                        break;
                    }

                    ServeRequest(ctx, bForceAuth);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in http gitserver thread: {0}", ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        static void ServeRequest(HttpListenerContext ctx, bool bForceAuth)
        {
            int iStartTicks = Environment.TickCount;

            // Stays null unless the listener negotiated Basic, which SelectAuthenticationScheme
            // only picks when an Authorization header was sent.
            User user = null;

            if (ctx.User != null && ctx.User.Identity is HttpListenerBasicIdentity)
            {
                HttpListenerBasicIdentity ident = (HttpListenerBasicIdentity)ctx.User.Identity;
                user = new User(ident.Name, ident.Password);
            }

            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;

            try
            {
                mLog.InfoFormat("Request: {0}", req.HttpMethod);

                Stream requestStream = req.InputStream;
                // Only an exact "gzip" value is decompressed; any other encoding reaches ServeRPC
                // as it arrived.
                if (req.Headers["Content-Encoding"] == "gzip")
                {
                    requestStream = new System.IO.Compression.GZipStream(req.InputStream,
                        System.IO.Compression.CompressionMode.Decompress);
                }

                string sRepName = GetRepositoryNameFromRequest(req);

                // Export is checked before permissions, so a repository that is not exported
                // answers 404 even to callers without credentials.
                if (!GitServerConf.GetConfiguration().IsExported(sRepName))
                {
                    mLog.InfoFormat("Request to the not exported repo '{0}'", sRepName);

                    SetStatusCode(resp, HttpStatusCode.NotFound);
                    return;
                }

                if (bForceAuth)
                {
                    HttpStatusCode code = CheckRepositoryPermissions(sRepName, user);

                    if (code != HttpStatusCode.OK)
                    {
                        SetStatusCode(resp, code);
                        return;
                    }
                }

                // The possibly decompressed stream is passed on, while the method, raw URL and
                // Host header are taken from the original request.
                Server.ServeRPC(requestStream, resp, req.HttpMethod, req.RawUrl, req.Headers["Host"]);

                // TickCount differences stay correct across the int wraparound because the
                // subtraction is unchecked, as long as a request takes less than about 24 days.
                mLog.InfoFormat("Request: {0} handled in {1} ms", req.HttpMethod,
                    Environment.TickCount - iStartTicks);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unhandled exception in http request. {0}", ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);

                // A missing repository reported as a CmException maps to 404; every other failure
                // becomes 500.
                if (ex is CmException && ((CmException)ex).KeyMessage == "REP_NOT_FOUND")
                {
                    SetStatusCode(resp, HttpStatusCode.NotFound);
                    return;
                }

                SetStatusCode(resp, HttpStatusCode.InternalServerError);
            }
            finally
            {
                // Runs on every path, including the early returns, so every response is ended even
                // when only a status code was set.
                resp.OutputStream.Close();
            }
        }

        /// <summary>
        /// Returns OK, NotFound, or Unauthorized. A missing user or any CmException other than
        /// REP_NOT_FOUND gives Unauthorized, which makes SetStatusCode add the Basic challenge.
        /// Other exception types propagate to ServeRequest and become 500.
        /// </summary>
        static HttpStatusCode CheckRepositoryPermissions(string repName, User user)
        {
            if (user == null)
            {
                mLog.InfoFormat("Request to repo '{0}' not authenticated", repName);
                return HttpStatusCode.Unauthorized;
            }

            try
            {
                Server.CheckRepositoryPermissions(repName, user);
                return HttpStatusCode.OK;
            }
            catch (CmException ex)
            {
                if (ex.KeyMessage == "REP_NOT_FOUND")
                {
                    return HttpStatusCode.NotFound;
                }
                return HttpStatusCode.Unauthorized;
            }
        }

        static string GetRepositoryNameFromRequest(HttpListenerRequest req)
        {
            // The repository name is parsed from the same method, URL and Host values that
            // ServeRPC later receives.
            GitRequest request = GitRequest.FromUrl(req.HttpMethod, req.RawUrl, req.Headers["Host"]);
            return Server.GetRepositoryNameFromRequest(request.Repo);
        }

        /// <summary>
        /// Basic only for requests that carry credentials: the listener's own challenge of a
        /// request without them stalls it when the client keeps the connection open, so that
        /// challenge is sent by SetStatusCode.
        /// </summary>
        static AuthenticationSchemes SelectAuthenticationScheme(HttpListenerRequest req)
        {
            return req.Headers["Authorization"] == null ?
                AuthenticationSchemes.Anonymous : AuthenticationSchemes.Basic;
        }

        static void SetStatusCode(HttpListenerResponse resp, HttpStatusCode code)
        {
            try
            {
                // Only 401 carries the challenge, so clients are asked for credentials only when
                // they are missing or rejected.
                if (code == HttpStatusCode.Unauthorized)
                    resp.AddHeader("WWW-Authenticate", "Basic realm=\"git\"");

                resp.StatusCode = (int)code;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error setting {0} http status code. Error: {1}", code, ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Set by Stop and read by the accept loop. Nothing resets it, so a second Start after Stop
        /// leaves the loop unable to run.
        /// </summary>
        static bool mStop = false;
        static long mPort = -1;

        static HttpListener mListener;
        static Thread mThread;

        static ILog mLog = LogManager.GetLogger("Git");
    }
}
