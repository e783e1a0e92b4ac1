/*
 * Runs a secure WebSocket server for a given port and certificate, and connects server-side events
 * and REST calls to the external processes registered with it. Trigger notifications look up every
 * client subscribed to an event type, try to keep those processes alive, and push one message to
 * all of them. REST-style calls find plug clients by type and name, register a pending request,
 * send a message carrying that request's id, and await its completion before checking for an error
 * and parsing the reply. The clients registry, the pending-request table and the process restarter
 * are single instances shared with the server, so both sides see the same state.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Codice.LogWrapper;

namespace Codice.CM.Server.WebSockets
{
    /// <summary>
    /// Implements both the trigger and REST service interfaces explicitly, so their members are
    /// reachable only through those interface types.
    /// </summary>
    internal class PlasticWebSocketService : IWebSocketTriggerService, IWebSocketRestAPIService
    {
        /// <summary>
        /// The constructor is private, so this is the only way to get an instance; it returns a
        /// service whose server is already started, which Stop and GetWebSocketUrl depend on.
        /// </summary>
        internal static PlasticWebSocketService Init(int port, string certificatePath, string password)
        {
            PlasticWebSocketService webSocketService = new PlasticWebSocketService();

            // The field initializers have already created the request table, registry and
            // restarter, so the server receives the same instances this service later reads and
            // writes.
            webSocketService.mWebSocketServer = new PlasticWebSocketServer(
                port,
                certificatePath,
                password,
                webSocketService.mRequestResponse,
                webSocketService.mClientsRegistry,
                webSocketService.mClientProcessRestarter);

            webSocketService.mWebSocketServer.Start();

            return webSocketService;
        }

        internal void Stop()
        {
            // TickCount is in milliseconds, so the difference gives the elapsed time; for example,
            // a start at 1000 and an end at 1250 logs 250 ms.
            int stopWatch = System.Environment.TickCount;

            mWebSocketServer.Stop();

            ILog logger = LogManager.GetLogger("WebSockets");

            logger.DebugFormat("WebSockets stopped in {0} ms",
                System.Environment.TickCount - stopWatch);
        }

        internal string GetWebSocketUrl()
        {
            return mWebSocketServer.GetWebSocketUrl();
        }

        /// <summary>
        /// Only forwards the service to the restarter, which is shared with the server, so later
        /// restart attempts can use it.
        /// </summary>
        internal void SetDevopsMergebotService(Server.Devops.IDevopsMergebotService devopsMergebotService)
        {
            mClientProcessRestarter.SetDevopsMergebotService(devopsMergebotService);
        }

        internal void SetDevopsPlugService(Server.Devops.IDevopsPlugService devopsPlugService)
        {
            mClientProcessRestarter.SetDevopsPlugService(devopsPlugService);
        }

        #region IWebSocketTriggerService

        /// <summary>
        /// The long ids are turned into strings before being put into the message; nothing is built
        /// or sent when no client listens for code review changes.
        /// </summary>
        void IWebSocketTriggerService.NotifyCodeReviewStatusChanged(
            string repoName, long branchId, string branchName, string branchOwner,
            string branchComment, long reviewId, string reviewTitle, int reviewStatusId)
        {
            List<ClientsRegistry.Trigger> clientsToNotify =
                mClientsRegistry.GetClientsByTriggerType(TriggerEventType.CodeReviewChanged);

            // Returning here skips both the process check and message building when there are no
            // subscribers.
            if (clientsToNotify.Count == 0)
                return;

            // Runs before the send so that subscribed processes get the chance to be running when
            // the message goes out.
            mClientProcessRestarter.TryEnsureClientsAreStillRunning(clientsToNotify);

            string msg = Messages.BuildCodeReviewChangedMessage(repoName, branchId.ToString(),
                branchName, branchOwner, branchComment, reviewId.ToString(), reviewTitle, reviewStatusId);

            // Each matching trigger receives the same message, addressed by its client id.
            mWebSocketServer.SendTo(msg, GetClientIds(clientsToNotify));
        }

        /// <summary>
        /// Uses the same steps as the code review notification: look up subscribers, return if
        /// there are none, check their processes, then send one message to all of them.
        /// </summary>
        void IWebSocketTriggerService.NotifyNewChangesets(string repoName, string branchName)
        {
            List<ClientsRegistry.Trigger> clientsToNotify =
                mClientsRegistry.GetClientsByTriggerType(TriggerEventType.NewChangesets);

            if (clientsToNotify.Count == 0)
                return;

            mClientProcessRestarter.TryEnsureClientsAreStillRunning(clientsToNotify);

            string msg = Messages.BuildNewChangesetsMessage(repoName, branchName);

            mWebSocketServer.SendTo(msg, GetClientIds(clientsToNotify));
        }

        /// <summary>
        /// Sends the branch id as a string together with the attribute's name and value to every
        /// client subscribed to branch attribute changes.
        /// </summary>
        void IWebSocketTriggerService.NotifyBranchAttributeChanged(
            string repoName, long branchId, string branchName,
            string attributeName, string attributeValue,
            string branchOwner, string branchComment)
        {
            List<ClientsRegistry.Trigger> clientsToNotify =
                mClientsRegistry.GetClientsByTriggerType(TriggerEventType.BranchAttributeChanged);

            if (clientsToNotify.Count == 0)
                return;

            mClientProcessRestarter.TryEnsureClientsAreStillRunning(clientsToNotify);

            string msg = Messages.BuildBranchAttributeChangedMessage(
                repoName, branchId.ToString(), branchName, attributeName,
                attributeValue, branchOwner, branchComment);

            mWebSocketServer.SendTo(msg, GetClientIds(clientsToNotify));
        }

        /// <summary>
        /// Lets callers skip gathering attribute data when nobody is listening; the answer reflects
        /// the registry only at the moment of the call.
        /// </summary>
        bool IWebSocketTriggerService.NeedNotifyBranchAttributeChanged()
        {
            List<ClientsRegistry.Trigger> clientsToNotify =
                mClientsRegistry.GetClientsByTriggerType(TriggerEventType.BranchAttributeChanged);

            return clientsToNotify.Count > 0;
        }

        /// <summary>
        /// Same check as above for code review changes; a client that registers after this returns
        /// false is not taken into account by the caller's decision.
        /// </summary>
        bool IWebSocketTriggerService.NeedNotifyCodeReviewChanged()
        {
            List<ClientsRegistry.Trigger> clientsToNotify =
                mClientsRegistry.GetClientsByTriggerType(TriggerEventType.CodeReviewChanged);

            return clientsToNotify.Count > 0;
        }

        #endregion

        #region IWebSocketRestAPIService

        /// <summary>
        /// Returns true when at least one issue tracker plug is registered under the name, and as a
        /// side effect asks the restarter to make sure that plug is running.
        /// </summary>
        bool IWebSocketRestAPIService.IsIssueTrackerConnected(string issueTrackerName)
        {
            List<string> clientsFound = mClientsRegistry.GetClientsByTypeAndName(
                ClientType.IssueTrackerPlug, issueTrackerName);

            if (clientsFound.Count == 0)
                return false;

            mClientProcessRestarter.TryEnsurePlugIsStillRunning(issueTrackerName);

            return true;
        }

        /// <summary>
        /// Unlike the lookup above, a missing plug here makes the call throw PlugNotFoundException
        /// instead of returning a value.
        /// </summary>
        async Task<string> IWebSocketRestAPIService.GetIssueUrl(
            string issueTrackerName, string taskNumber, string projectKey)
        {
            List<string> clientsFound = mClientsRegistry.GetClientsByTypeAndName(
                ClientType.IssueTrackerPlug, issueTrackerName);

            if (clientsFound.Count == 0)
            {
                throw new PlugNotFoundException(
                    string.Format("The issue tracker plug '{0}' is not connected.",
                        issueTrackerName));
            }

            // The request id goes into the outgoing message; this class never completes the
            // request's TaskSource itself, so the await below finishes only when another component
            // completes it.
            RequestResponse.Request currentRequest = mRequestResponse.RegisterNewRequest();

            string requestMsg = Messages.BuildGetIssueUrlRequestMessage(
                currentRequest.Id, taskNumber, projectKey);

            // Only the first registered client with this name is sent the request.
            mWebSocketServer.SendTo(requestMsg, clientsFound[0]);

            string msg = await currentRequest.TaskSource.Task;

            // CheckError runs before parsing, so an error reply is never parsed as an issue URL.
            Messages.CheckError(msg);

            return Messages.GetIssueUrlFromMessage(msg);
        }

        /// <summary>
        /// Sends a field request for one issue to the first matching plug, and returns the value
        /// read from the reply by GetIssueStatusFromMessage.
        /// </summary>
        async Task<string> IWebSocketRestAPIService.GetIssueFieldValue(
            string issueTrackerName, string taskNumber,
            string projectKey, string fieldName)
        {
            List<string> clientsFound = mClientsRegistry.GetClientsByTypeAndName(
                ClientType.IssueTrackerPlug, issueTrackerName);

            if (clientsFound.Count == 0)
            {
                throw new PlugNotFoundException(
                    string.Format("The issue tracker plug '{0}' is not connected.",
                        issueTrackerName));
            }

            mClientProcessRestarter.TryEnsurePlugIsStillRunning(issueTrackerName);

            RequestResponse.Request currentRequest = mRequestResponse.RegisterNewRequest();

            string requestMsg = Messages.BuildGetIssueStatusRequestMessage(
                currentRequest.Id, taskNumber, projectKey, fieldName);

            mWebSocketServer.SendTo(requestMsg, clientsFound[0]);

            string msg = await currentRequest.TaskSource.Task;

            Messages.CheckError(msg);

            return Messages.GetIssueStatusFromMessage(msg);
        }

        /// <summary>
        /// Returns no value; once CheckError has passed on the reply, the call is treated as
        /// successful.
        /// </summary>
        async Task IWebSocketRestAPIService.SetIssueFieldValue(string issueTrackerName,
            string taskNumber, string projectKey, string fieldName, string newValue)
        {
            List<string> clientsFound = mClientsRegistry.GetClientsByTypeAndName(
                ClientType.IssueTrackerPlug, issueTrackerName);

            if (clientsFound.Count == 0)
            {
                throw new PlugNotFoundException(
                    string.Format("The issue tracker plug '{0}' is not connected.",
                        issueTrackerName));
            }

            mClientProcessRestarter.TryEnsurePlugIsStillRunning(issueTrackerName);

            RequestResponse.Request currentRequest = mRequestResponse.RegisterNewRequest();

            string requestMsg = Messages.BuildSetIssueStatusRequestMessage(
                currentRequest.Id, taskNumber, projectKey, fieldName, newValue);

            // This overload takes the whole list, so every client registered under the name gets
            // the request, even though only one request id is registered.
            mWebSocketServer.SendTo(requestMsg, clientsFound);

            string msg = await currentRequest.TaskSource.Task;

            Messages.CheckError(msg);
        }

        /// <summary>
        /// The task numbers are passed unchanged into the create-release message, which goes to all
        /// matching clients.
        /// </summary>
        async Task IWebSocketRestAPIService.CreateRelease(string issueTrackerName,
            string projectKey, string releaseName, string releaseComment, List<string> taskNumbers)
        {
            List<string> clientsFound = mClientsRegistry.GetClientsByTypeAndName(
                ClientType.IssueTrackerPlug, issueTrackerName);

            if (clientsFound.Count == 0)
            {
                throw new PlugNotFoundException(
                    string.Format("The issue tracker plug '{0}' is not connected.",
                        issueTrackerName));
            }

            mClientProcessRestarter.TryEnsurePlugIsStillRunning(issueTrackerName);

            RequestResponse.Request currentRequest = mRequestResponse.RegisterNewRequest();

            string requestMsg = Messages.BuildCreateReleaseMessage(
                currentRequest.Id, projectKey, releaseName, releaseComment, taskNumbers);

            mWebSocketServer.SendTo(requestMsg, clientsFound);

            string msg = await currentRequest.TaskSource.Task;

            Messages.CheckError(msg);
        }

        /// <summary>
        /// Sends to the first matching plug only and returns the task list taken from the reply.
        /// </summary>
        async Task<List<string>> IWebSocketRestAPIService.GetReleaseTasks(
            string issueTrackerName, string projectKey, string releaseName)
        {
            List<string> clientsFound = mClientsRegistry.GetClientsByTypeAndName(
                ClientType.IssueTrackerPlug, issueTrackerName);

            if (clientsFound.Count == 0)
            {
                throw new PlugNotFoundException(
                    string.Format("The issue tracker plug '{0}' is not connected.",
                        issueTrackerName));
            }

            mClientProcessRestarter.TryEnsurePlugIsStillRunning(issueTrackerName);

            RequestResponse.Request currentRequest = mRequestResponse.RegisterNewRequest();

            string requestMsg = Messages.BuildGetReleaseTasksMessage(
                currentRequest.Id, projectKey, releaseName);

            mWebSocketServer.SendTo(requestMsg, clientsFound[0]);

            string msg = await currentRequest.TaskSource.Task;

            Messages.CheckError(msg);

            return Messages.GetReleaseTasksFromMessage(msg);
        }

        /// <summary>
        /// Looks up notifier plugs rather than issue trackers, and sends the text and recipient
        /// list to every matching client.
        /// </summary>
        async Task IWebSocketRestAPIService.NotifyMessage(
            string notifierName, string text, List<string> recipients)
        {
            List<string> clientsFound = mClientsRegistry.GetClientsByTypeAndName(
                ClientType.NotifierPlug, notifierName);

            if (clientsFound.Count == 0)
            {
                throw new PlugNotFoundException(
                    string.Format("The notifier plug '{0}' is not connected.",
                        notifierName));
            }

            mClientProcessRestarter.TryEnsurePlugIsStillRunning(notifierName);

            RequestResponse.Request currentRequest = mRequestResponse.RegisterNewRequest();

            string requestMsg = Messages.BuildNotifyMessage(
                currentRequest.Id, text, recipients);

            mWebSocketServer.SendTo(requestMsg, clientsFound);

            string msg = await currentRequest.TaskSource.Task;

            Messages.CheckError(msg);
        }

        /// <summary>
        /// The properties dictionary is placed into the launch message as given; the returned
        /// string is the execution id taken from the reply.
        /// </summary>
        async Task<string> IWebSocketRestAPIService.LaunchPlan(
            string ciName, string planName, string objectSpec,
            string comment, Dictionary<string, string> properties)
        {
            List<string> clientsFound = mClientsRegistry.GetClientsByTypeAndName(
                ClientType.CIPlug, ciName);

            if (clientsFound.Count == 0)
            {
                throw new PlugNotFoundException(
                    string.Format("The ci plug '{0}' is not connected.",
                        ciName));
            }

            mClientProcessRestarter.TryEnsurePlugIsStillRunning(ciName);

            RequestResponse.Request currentRequest = mRequestResponse.RegisterNewRequest();

            string requestMsg = Messages.BuildLaunchPlanMessage(
                currentRequest.Id, planName, objectSpec, comment, properties);

            mWebSocketServer.SendTo(requestMsg, clientsFound[0]);

            string msg = await currentRequest.TaskSource.Task;

            Messages.CheckError(msg);

            return Messages.GetExecutionIdFromMessage(msg);
        }

        /// <summary>
        /// Combine with the execution id from LaunchPlan to query a run; the reply is turned into a
        /// PlanStatus.
        /// </summary>
        async Task<PlanStatus> IWebSocketRestAPIService.GetPlanStatus(
            string ciName, string planName, string executionId)
        {
            List<string> clientsFound = mClientsRegistry.GetClientsByTypeAndName(
                ClientType.CIPlug, ciName);

            if (clientsFound.Count == 0)
            {
                throw new PlugNotFoundException(
                    string.Format("The ci plug '{0}' is not connected.",
                        ciName));
            }

            mClientProcessRestarter.TryEnsurePlugIsStillRunning(ciName);

            RequestResponse.Request currentRequest = mRequestResponse.RegisterNewRequest();

            string requestMsg = Messages.BuildGetPlanStatusMessage(currentRequest.Id, planName, executionId);

            mWebSocketServer.SendTo(requestMsg, clientsFound[0]);

            string msg = await currentRequest.TaskSource.Task;

            Messages.CheckError(msg);

            return Messages.GetPlanStatusFromMessage(msg);
        }

        #endregion

        /// <summary>
        /// Keeps the order of the triggers, and sizes the list to the input count up front; an
        /// empty input gives an empty list.
        /// </summary>
        private static List<string> GetClientIds(List<ClientsRegistry.Trigger> clients)
        {
            List<string> result = new List<string>(clients.Count);

            foreach (ClientsRegistry.Trigger client in clients)
            {
                result.Add(client.Id);
            }

            return result;
        }

        private PlasticWebSocketService()
        {
        }

        /// <summary>
        /// Assigned only in Init, so it stays null for any instance that has not gone through Init.
        /// </summary>
        private PlasticWebSocketServer mWebSocketServer;
        /// <summary>
        /// Holds the pending requests that the REST calls await; the server receives it from Init.
        /// </summary>
        private RequestResponse mRequestResponse = new RequestResponse();
        private ClientsRegistry mClientsRegistry = new ClientsRegistry();
        /// <summary>
        /// Readonly because its single instance is handed to the server in Init, and the setters
        /// above configure that same object.
        /// </summary>
        private readonly ClientProcessRestarter mClientProcessRestarter =
            new ClientProcessRestarter();
    }
}
