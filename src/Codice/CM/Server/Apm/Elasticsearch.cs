/*
 * Uploads buffered request and event entries to Elasticsearch through the NEST client. Each kind
 * goes in one bulk call into an index per organization, type and UTC day. A new client with a
 * bearer-token header and HTTP compression is built on every call. Requests go first, and if they
 * fail, events are not sent and the failure code is returned. Any exception is reported as
 * UnexpectedError, logged together with the response debug information when a bulk response
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

using Codice.LogWrapper;
using Nest;

namespace Codice.CM.Server.Apm
{
    public class Elasticsearch : SendApmData.IElasticsearch
    {
        public enum ResponseCode
        { Ok = 0, UnexpectedError, ApiError };

        /// <summary>
        /// If both lists are empty, no bulk call is made and the result is Ok. Neither list may be
        /// null, since both are read via Count.
        /// </summary>
        ResponseCode SendApmData.IElasticsearch.TryFillData(
            string organization,
            string accessToken,
            string endPointUrl,
            List<ApmRequestEntry> requests,
            List<ApmEventEntry> events)
        {
            // This is declared outside the try so the catch can log the debug information of the
            // last bulk response.
            BulkResponse bulkResponse = null;

            try
            {
                var client = new ElasticClient(BuildConnectionSettings(accessToken, endPointUrl));

                if (requests.Count > 0)
                {
                    bulkResponse = TryBulkData(client, organization, REQUEST_NAME, requests);
                    var requestsResponseCode = GetResponseCode(bulkResponse);
                    if (requestsResponseCode != ResponseCode.Ok)
                        return requestsResponseCode;
                }

                // Reaching this point means requests were empty or uploaded fine.
                if (events.Count == 0)
                    return ResponseCode.Ok;

                bulkResponse = TryBulkData(client, organization, EVENT_NAME, events);
                return GetResponseCode(bulkResponse);
            }
            catch (Exception ex)
            {
                LogException(ex, bulkResponse);
                return ResponseCode.UnexpectedError;
            }
        }

        static ConnectionSettings BuildConnectionSettings(
            string accessToken, string endPointUrl)
        {
            var result = new ConnectionSettings(new Uri(endPointUrl));
            result.EnableHttpCompression(true);

            NameValueCollection headers = new NameValueCollection();
            // Every request made by this client carries the access token as a bearer Authorization
            // header.
            headers.Add("Authorization", "Bearer " + accessToken);
            result.GlobalHeaders(headers);

            return result;
        }

        static BulkResponse TryBulkData<T>(
            ElasticClient client, string organization, string type, List<T> data) where T : class
        {
            int before = Environment.TickCount;

            // The date comes from UtcNow at upload time, not from the entries' timestamps. Entries
            // queued just before midnight therefore go into the next day's index.
            string indexName = GetOrganizationIndexForTypeAndDay(
                organization, type, DateTime.UtcNow);

            // All entries go in one bulk request, each indexed as a separate document into the
            // same index.
            var bulkResponse = client.Bulk(desc => desc.IndexMany(data,
                (e, entry) => e.Index(indexName).Document(entry)));

            // Timing is logged whether or not the bulk call succeeded.
            mLog.DebugFormat("Uploading {0} {1} to elasticsearch in {2} ms",
                data.Count, type, Environment.TickCount - before);

            return bulkResponse;
        }

        static string GetOrganizationIndexForTypeAndDay(
            string organization, string type, DateTime now)
        {
            // elasticsearch indexes has to be lowercase
            return string.Format("apm-plasticserver-{0}-{1}-{2:yyyy.MM.dd}",
                organization, type, now);
        }

        static ResponseCode GetResponseCode(BulkResponse response)
        {
            if (response.IsValid)
                return ResponseCode.Ok;

            // A status code means the server replied, so the failure is ApiError. No status code
            // means no HTTP reply was obtained.
            return response.ApiCall.HttpStatusCode.HasValue ?
                ResponseCode.ApiError :
                ResponseCode.UnexpectedError;
        }

        static void LogException(Exception ex, BulkResponse response)
        {
            mLog.ErrorFormat("Try sending data to elasticsearch failed: {0}",
                ex.Message);
            mLog.DebugFormat("StackTrace:{0}{1}",
                Environment.NewLine, ex.StackTrace);

            // Exceptions thrown before or during the first bulk call have no response to log.
            if (response == null)
                return;

            mLog.ErrorFormat("Elasticsearch response debug information: {0}",
                response.DebugInformation);
        }

        static readonly ILog mLog = LogManager.GetLogger("Apm");

        const string REQUEST_NAME = "request";
        const string EVENT_NAME = "event";
    }
}
