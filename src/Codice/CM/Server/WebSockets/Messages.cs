/*
 * Builds and parses the JSON messages exchanged with websocket clients. Outgoing trigger
 * notifications carry type "trigger", an event name and a properties object whose keys are sorted
 * by name. Outgoing requests carry a requestId and, except for notify, an action plus per-action
 * fields. Incoming messages are read property by property through JSONReader, so malformed JSON
 * reads as empty values; only CheckError turns an "error" field into an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.WebSockets
{
    public static class Messages
    {
        /// <summary>
        /// Numeric status ids that TranslateCodeReviewStatus maps to the display strings below; any
        /// other id becomes "Unknown".
        /// </summary>
        const int DELETED_STATUS_ID = -1;
        const int UNDER_REVIEW_STATUS_ID = 0;
        const int REVIEWED_STATUS_ID = 1;
        const int REWORK_REQUIRED_STATUS_ID = 2;

        const string DELETED_STATUS = "Deleted";
        const string UNDER_REVIEW_STATUS = "Under review";
        const string REVIEWED_STATUS = "Reviewed";
        const string REWORK_REQUIRED_STATUS = "Rework required";

        const string NAME = "name";
        const string ACTION = "action";
        const string REQUEST_ID = "requestId";

        /// <summary>
        /// Classifies an incoming message. {} or unparsable text gives None. {"requestId":"7"} with
        /// no action is a reply and gives Response. {"action":"x"} parses against MessageActionType
        /// ignoring case, and text matching no member gives Error. Enum.TryParse also accepts
        /// numeric text such as "3".
        /// </summary>
        public static MessageActionType GetActionTypeFromMessage(string message)
        {
            string action = JSONReader.ReadProperty(message, ACTION);

            if (string.IsNullOrEmpty(action))
            {
                if (!string.IsNullOrEmpty(GetRequestId(message)))
                    return MessageActionType.Response;

                return MessageActionType.None;
            }

            if (Enum.TryParse(action, ignoreCase: true, out MessageActionType type))
                return type;

            return MessageActionType.Error;
        }

        /// <summary>
        /// Name/value pair collected by the Build*Message trigger methods before
        /// BuildTriggerMessage sorts them into a JSON object.
        /// </summary>
        internal class Property
        {
            internal readonly string Name;
            internal readonly string Value;

            internal Property(string name, string value)
            {
                Name = name;
                Value = value;
            }
        }

        internal static string GetNameField(string message)
        {
            return JSONReader.ReadProperty(message, NAME);
        }

        /// <summary>
        /// Produces a "codeReviewChanged" trigger whose status id is translated to text, so 2
        /// becomes "Rework required". Keys come out alphabetically: branchComment, branchFullName,
        /// branchId, branchOwner, codeReviewId, codeReviewStatus, codeReviewTitle, repository.
        /// </summary>
        internal static string BuildCodeReviewChangedMessage(
            string repoName, string branchId, string branchName, string branchOwner,
            string branchComment, string codeReviewId, string codeReviewTitle,
            int codeReviewStatusId)
        {
            List<Property> properties = new List<Property>();

            properties.Add(new Property("repository", repoName));
            properties.Add(new Property("branchId", branchId));
            properties.Add(new Property("branchFullName", branchName));
            properties.Add(new Property("branchOwner", branchOwner));
            properties.Add(new Property("branchComment", branchComment));
            properties.Add(new Property("codeReviewId", codeReviewId));
            properties.Add(new Property("codeReviewTitle", codeReviewTitle));
            properties.Add(new Property("codeReviewStatus", TranslateCodeReviewStatus(codeReviewStatusId)));

            return BuildTriggerMessage("codeReviewChanged", properties);
        }

        /// <summary>
        /// The branch goes under the key "branch", unlike the other triggers, which use
        /// "branchFullName" together with "branchId".
        /// </summary>
        internal static string BuildNewChangesetsMessage(string repoName, string branchName)
        {
            List<Property> properties = new List<Property>();

            properties.Add(new Property("repository", repoName));
            properties.Add(new Property("branch", branchName));

            return BuildTriggerMessage("newChangesets", properties);
        }

        /// <summary>
        /// Produces a "branchAttributeChanged" trigger carrying the attribute name and its new
        /// value alongside the branch id, name, owner and comment.
        /// </summary>
        internal static string BuildBranchAttributeChangedMessage(
            string repoName, string branchId, string branchName, string attributeName,
            string attributeValue, string branchOwner, string branchComment)
        {
            List<Property> properties = new List<Property>();

            properties.Add(new Property("repository", repoName));
            properties.Add(new Property("branchId", branchId));
            properties.Add(new Property("branchFullName", branchName));
            properties.Add(new Property("branchOwner", branchOwner));
            properties.Add(new Property("branchComment", branchComment));
            properties.Add(new Property("attributeName", attributeName));
            properties.Add(new Property("attributeValue", attributeValue));

            return BuildTriggerMessage("branchAttributeChanged", properties);
        }

        /// <summary>
        /// The reply's URL is read from its "value" field by GetIssueUrlFromMessage.
        /// </summary>
        internal static string BuildGetIssueUrlRequestMessage(
            string requestId, string taskNumber, string projectKey)
        {
            JObject message = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "getIssueUrl"),
                new JProperty("taskNumber", taskNumber),
                new JProperty("projectKey", projectKey));

            return message.ToString();
        }

        /// <summary>
        /// Asks for the value of one field of an issue with the "getFieldValue" action;
        /// GetIssueStatusFromMessage reads the answer from "value".
        /// </summary>
        internal static string BuildGetIssueStatusRequestMessage(
            string requestId, string taskNumber,
            string projectKey, string fieldName)
        {
            JObject message = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "getFieldValue"),
                new JProperty("taskNumber", taskNumber),
                new JProperty("projectKey", projectKey),
                new JProperty("fieldName", fieldName));

            return message.ToString();
        }

        /// <summary>
        /// Same shape as the getFieldValue request, plus newValue, under the action
        /// "setFieldValue".
        /// </summary>
        internal static string BuildSetIssueStatusRequestMessage(
            string requestId, string taskNumber,
            string projectKey, string fieldName, string newValue)
        {
            JObject message = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "setFieldValue"),
                new JProperty("taskNumber", taskNumber),
                new JProperty("projectKey", projectKey),
                new JProperty("fieldName", fieldName),
                new JProperty("newValue", newValue));

            return message.ToString();
        }

        /// <summary>
        /// Task numbers are sent as a JSON array of strings under "taskNumbers".
        /// </summary>
        internal static string BuildCreateReleaseMessage(
            string requestId, string projectKey,
            string releaseName, string releaseComment,
            List<string> taskNumbers)
        {
            JObject message = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "createRelease"),
                new JProperty("projectKey", projectKey),
                new JProperty("releaseName", releaseName),
                new JProperty("releaseComment", releaseComment),
                new JProperty("taskNumbers", new JArray(taskNumbers)));

            return message.ToString();
        }

        /// <summary>
        /// The reply's task list is read from its "tasks" array by GetReleaseTasksFromMessage.
        /// </summary>
        internal static string BuildGetReleaseTasksMessage(
            string requestId, string projectKey, string releaseName)
        {
            JObject message = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "getReleaseTasks"),
                new JProperty("projectKey", projectKey),
                new JProperty("releaseName", releaseName));

            return message.ToString();
        }

        /// <summary>
        /// Unlike the other requests, this one carries no action field, only requestId, the message
        /// text and a recipients array.
        /// </summary>
        internal static string BuildNotifyMessage(string requestId, string message, List<string> recipients)
        {
            JObject notifyRequestMessage = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty("message", message),
                new JProperty("recipients", new JArray(recipients)));

            return notifyRequestMessage.ToString();
        }

        /// <summary>
        /// Plan properties are sorted by key, so the same dictionary always serializes identically
        /// whatever its insertion order; a null dictionary throws from OrderBy.
        /// </summary>
        internal static string BuildLaunchPlanMessage(
            string requestId, string planName, string objectSpec,
            string comment, Dictionary<string, string> properties)
        {
            JObject message = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "launchPlan"),
                new JProperty("planName", planName),
                new JProperty("objectSpec", objectSpec),
                new JProperty("comment", comment),
                new JProperty("properties", new JObject(
                    properties
                        .OrderBy(p => p.Key)
                        .Select(p => new JProperty(p.Key, p.Value)))));

            return message.ToString();
        }

        /// <summary>
        /// Sends the "getStatus" action naming a plan and an execution id; GetPlanStatusFromMessage
        /// parses the reply.
        /// </summary>
        internal static string BuildGetPlanStatusMessage(
            string requestId, string planName, string executionId)
        {
            JObject message = new JObject(
                new JProperty(REQUEST_ID, requestId),
                new JProperty(ACTION, "getStatus"),
                new JProperty("planName", planName),
                new JProperty("executionId", executionId));

            return message.ToString();
        }

        /// <summary>
        /// This method, GetIssueStatusFromMessage and GetExecutionIdFromMessage all read "value";
        /// they differ only in which request the reply answers.
        /// </summary>
        internal static string GetIssueUrlFromMessage(string message)
        {
            return JSONReader.ReadProperty(message, "value");
        }

        internal static string GetIssueStatusFromMessage(string message)
        {
            return JSONReader.ReadProperty(message, "value");
        }

        internal static List<string> GetReleaseTasksFromMessage(string message)
        {
            return JSONReader.ReadPropertyList(message, "tasks");
        }

        internal static string GetExecutionIdFromMessage(string message)
        {
            return JSONReader.ReadProperty(message, "value");
        }

        /// <summary>
        /// The flags go through bool.TryParse, so JSON true (read as "True") and "true" both give
        /// true. A missing field or other text leaves false. Explanation is null when absent and
        /// empty when the JSON is malformed.
        /// </summary>
        internal static PlanStatus GetPlanStatusFromMessage(string message)
        {
            PlanStatus result = new PlanStatus();

            bool.TryParse(
                JSONReader.ReadProperty(message, "isFinished"),
                out result.IsFinished);

            bool.TryParse(
                JSONReader.ReadProperty(message, "succeeded"),
                out result.Succeeded);

            result.Explanation = JSONReader.ReadProperty(message, "explanation");

            return result;
        }

        internal static string GetRequestId(string message)
        {
            return JSONReader.ReadProperty(message, REQUEST_ID);
        }

        /// <summary>
        /// A non-empty "error" field becomes the message of a thrown Exception. A missing field, an
        /// empty one, or unparsable JSON returns normally.
        /// </summary>
        internal static void CheckError(string message)
        {
            string error = JSONReader.ReadProperty(message, "error");

            if (string.IsNullOrEmpty(error))
                return;

            throw new Exception(error);
        }

        /// <summary>
        /// Properties are sorted by name with the default string comparer. For example, repository
        /// and branch come out as "branch" then "repository" under "properties".
        /// </summary>
        static string BuildTriggerMessage(
            string eventText, List<Property> properties)
        {
            JObject message = new JObject(
                new JProperty("type", "trigger"),
                new JProperty("event", eventText),
                new JProperty("properties", new JObject(
                    properties
                        .OrderBy(p => p.Name)
                        .Select(p => new JProperty(p.Name, p.Value)))));

            return message.ToString();
        }

        static string TranslateCodeReviewStatus(int reviewStatus)
        {
            if (reviewStatus == DELETED_STATUS_ID)
                return DELETED_STATUS;

            if (reviewStatus == UNDER_REVIEW_STATUS_ID)
                return UNDER_REVIEW_STATUS;

            if (reviewStatus == REVIEWED_STATUS_ID)
                return REVIEWED_STATUS;

            if (reviewStatus == REWORK_REQUIRED_STATUS_ID)
                return REWORK_REQUIRED_STATUS;

            return "Unknown";
        }
    }
}
