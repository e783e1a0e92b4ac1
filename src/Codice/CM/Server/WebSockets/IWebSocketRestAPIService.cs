/*
 * Calls out, by client name, to issue tracker, notifier and CI plugs. It gets issue URLs, reads
 * and sets issue fields, creates releases and lists their tasks, sends messages, and launches CI
 * plans and reads their status. Every member except IsIssueTrackerConnected returns a Task, so
 * those results arrive asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Codice.CM.Server.WebSockets
{
    public interface IWebSocketRestAPIService
    {
        /// <summary>
        /// The only synchronous member; it returns whether the named issue tracker is connected.
        /// </summary>
        bool IsIssueTrackerConnected(string issueTrackerName);

        Task<string> GetIssueUrl(
            string issueTrackerName,
            string taskNumber, string projectKey);

        Task<string> GetIssueFieldValue(
            string issueTrackerName,
            string taskNumber, string projectKey,
            string fieldName);

        Task SetIssueFieldValue(
            string issueTrackerName,
            string taskNumber, string projectKey,
            string fieldName, string newValue);

        /// <summary>
        /// Takes the task numbers as a list to place in the release.
        /// </summary>
        Task CreateRelease(
            string issueTrackerName, string projectKey,
            string releaseName, string releaseComment,
            List<string> taskNumbers);

        Task<List<string>> GetReleaseTasks(
            string issueTrackerName, string projectKey, string releaseName);

        /// <summary>
        /// Addresses a client by a plain name with a list of recipients rather than by issue
        /// tracker name.
        /// </summary>
        Task NotifyMessage(
            string name, string text, List<string> recipients);

        /// <summary>
        /// Passes extra plan settings as a string-to-string dictionary, and yields a string once
        /// the task completes.
        /// </summary>
        Task<string> LaunchPlan(
            string ciName, string planName, string objectSpec,
            string comment, Dictionary<string, string> properties);

        Task<PlanStatus> GetPlanStatus(
            string ciName, string planName, string executionId);
    }
}
