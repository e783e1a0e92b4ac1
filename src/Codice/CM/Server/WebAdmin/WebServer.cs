/*
 * Starts and stops the embedded web host, passing on whether to start the web admin and the cloud
 * REST parts. Start packs its arguments into StartWebAdminThreadParams and hands them to a new
 * thread. On that thread, StartWebServerAdmin marks the server started and runs WebServerStart.Run
 * with the current token. Shutdown cancels that token, and the finally block clears the started
 * flag once the thread leaves Run.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Codice.LogWrapper;

namespace Codice.CM.Server.WebAdmin
{
    /// <summary>
    /// Hosts the embedded web admin on its own foreground thread. Each Start makes the static
    /// cancellation source that Shutdown cancels, and mbIsStarted is set only while that thread
    /// runs the host.
    /// </summary>
    public static class WebServer
    {
        public static void Start(int port, bool startWebAdmin, bool startCloudRest)
        {
            // The host thread sets this flag, not Start, so it shows only a host already running;
            // if Start fails to create its thread, the flag stays false.
            if (mbIsStarted)
            {
                mLog.Debug(STARTED_UP_LOG);
                return;
            }

            // A fresh source on each start means a token cancelled by an earlier Shutdown or
            // startup failure does not stop the new host.
            mCancelTokenSource = new CancellationTokenSource();

            StartWebAdminThreadParams arguments =
                 new StartWebAdminThreadParams()
                 {
                     Port = port,
                     StartWebAdmin = startWebAdmin,
                     StartCloudRest = startCloudRest
                 };

            try
            {
                Thread webserverAdminThread =
                    new Thread(StartWebServerAdmin);
                webserverAdminThread.Name = "WebServer admintool";
                // A foreground thread keeps the process alive while the host runs.
                webserverAdminThread.IsBackground = false;
                webserverAdminThread.Start(arguments);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    STARTTHREAD_FAILED_LOG_WEB_ADMIN_TOOL_WARN,
                    ex.Message);
                mLog.Debug(ex.StackTrace);
            }
        }

        public static void Shutdown()
        {
            // There is nothing to cancel unless the host thread is inside its startup or Run call.
            if (!mbIsStarted)
            {
                mLog.Debug(STOPPED_WEB_ADMIN_TOOL);
                return;
            }

            mLog.Debug(ABOUT_TO_STOP);
            // This only signals the token; the host thread ends once Run returns. The next Start
            // makes a new source.
            mCancelTokenSource.Cancel();
        }

        static void StartWebServerAdmin(object value)
        {
            StartWebAdminThreadParams webAdminParams =
                value as StartWebAdminThreadParams;

            try
            {
                string webContentRoot = GetRoot();
                mLog.DebugFormat(STARTING_LOG, webContentRoot);
                // Set before Run, so Shutdown can cancel a host that is still starting.
                mbIsStarted = true;

                WebServerStart.Run<Startup>(
                    webAdminParams.Port,
                    webContentRoot,
                    webAdminParams.StartWebAdmin,
                    webAdminParams.StartCloudRest,
                    mCancelTokenSource.Token);

                // Reached only after Run returns, hence the 'was stopped' message.
                mLog.Debug(STARTED_LOG);
            }
            catch (Exception ex)
            {
                // Cancelling on failure signals anything else holding this token that the host is
                // gone.
                mCancelTokenSource.Cancel();
                mLog.ErrorFormat(STARTUP_EXCEPTION_FORMAT, ex.Message);

                if (ex.InnerException != null)
                    mLog.DebugFormat(INNER_FORMAT, ex.InnerException.Message);

                mLog.Debug(ex.StackTrace);
            }
            finally
            {
                // Cleared on every exit, normal or failed, so a later Start can launch a new host.
                mbIsStarted = false;
            }
        }

        /// <summary>
        /// Content is served from the webadmin folder beside the executing assembly's file.
        /// </summary>
        static string GetRoot()
        {
            return Path.Combine(
                Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location),
                WEB_ADMIN_CONTENT_ROOT_DIR_NAME);
        }

        class StartWebAdminThreadParams
        {
            public int Port { get; set; }
            public bool StartWebAdmin { get; set; }
            public bool StartCloudRest { get; set; }
        }

        const string STARTED_UP_LOG =
            "WebServer admintool already started.";

        const string STARTTHREAD_FAILED_LOG_WEB_ADMIN_TOOL_WARN =
           "Failed to initialize WebServer admintool thread: {0}";

        const string STOPPED_WEB_ADMIN_TOOL =
            "WebServer admintool already stopped.";

        const string ABOUT_TO_STOP =
            "WebServer admintool is about to be stopped.";

        const string STARTING_LOG =
            "WebServer admintool is about to start. ContentRootPath:[{0}]";

        const string STARTED_LOG =
            "WebServer admintool was stopped.";

        const string STARTUP_EXCEPTION_FORMAT =
            "WebServer admintool startup threw an error: {0}";

        const string INNER_FORMAT = "Inner message: {0}";
        const string WEB_ADMIN_CONTENT_ROOT_DIR_NAME = "webadmin";

        static volatile bool mbIsStarted = false;
        /// <summary>
        /// Initialized so the field is never null, even before the first Start.
        /// </summary>
        static CancellationTokenSource mCancelTokenSource =
            new CancellationTokenSource();

        static readonly ILog mLog = LogManager.GetLogger("WebAdmin");
    }
}
