/*
 * Pushes queued APM requests and events to an Elasticsearch sender. It gets access credentials
 * from the REST API the first time they are needed and caches them in mApmAccessResponseModel for
 * later calls. SendEnqueuedData flushes both queues and sends the two lists together. When the
 * first attempt returns neither Ok nor UnexpectedError, it fetches fresh credentials and tries
 * once more.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.Api.Responses;
using Codice.LogWrapper;

namespace Codice.CM.Server.Apm
{
    public class SendApmData
    {
        public interface IApmRestApi
        {
            ApmAccessResponseModel ObtainApmAccess();
        }

        public interface IElasticsearch
        {
            Elasticsearch.ResponseCode TryFillData(
                string organization,
                string accessToken,
                string endPointUrl,
                List<ApmRequestEntry> requests,
                List<ApmEventEntry> events);
        }

        public SendApmData(
            IApmRestApi restApi,
            IElasticsearch elasticsearch,
            ApmEnqueuedData apmEnqueuedData)
        {
            mRestApi = restApi;
            mElasticsearch = elasticsearch;
            mApmEnqueuedData = apmEnqueuedData;
        }

        internal bool SendEnqueuedData()
        {
            List<ApmRequestEntry> requests = mApmEnqueuedData.FlushRequests();
            List<ApmEventEntry> events = mApmEnqueuedData.FlushEvents();

            // An empty queue counts as success, and no credential request is made.
            if (requests.Count == 0 && events.Count == 0)
                return true;

            if (mApmAccessResponseModel == null)
            {
                if (!TryToObtainApmAccess(mRestApi, out mApmAccessResponseModel))
                    return false;
            }

            Elasticsearch.ResponseCode resultCode = mElasticsearch.TryFillData(
                mApmAccessResponseModel.OrganizationName,
                mApmAccessResponseModel.AccessToken,
                mApmAccessResponseModel.EndPointUrl,
                requests,
                events);

            if (resultCode == Elasticsearch.ResponseCode.Ok)
                return true;

            if (resultCode == Elasticsearch.ResponseCode.UnexpectedError)
                return false;

            // Any code other than Ok or UnexpectedError is treated as a sign of stale credentials:
            // access is fetched again, the cached model is replaced, and the same lists are sent a
            // second time.
            if (!TryToObtainApmAccess(mRestApi, out mApmAccessResponseModel))
                return false;

            resultCode = mElasticsearch.TryFillData(
                mApmAccessResponseModel.OrganizationName,
                mApmAccessResponseModel.AccessToken,
                mApmAccessResponseModel.EndPointUrl,
                requests,
                events);

            // Only one retry is made; its result is the return value, and the newly obtained
            // credentials stay cached.
            return (resultCode == Elasticsearch.ResponseCode.Ok);
        }

        /// <summary>
        /// Turns any exception from ObtainApmAccess into a logged false. On failure ampAccess is
        /// null, which also clears the cached field it is called with, so the next send asks for
        /// access again.
        /// </summary>
        static bool TryToObtainApmAccess(
            IApmRestApi restApi,
            out ApmAccessResponseModel ampAccess)
        {
            ampAccess = null;

            try
            {
                ampAccess = restApi.ObtainApmAccess();
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Try obtaining apm access failed: {0}",
                    ex.Message);

                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);

                return false;
            }
        }

        IApmRestApi mRestApi;
        IElasticsearch mElasticsearch;
        ApmEnqueuedData mApmEnqueuedData;
        ApmAccessResponseModel mApmAccessResponseModel;

        static ILog mLog = LogManager.GetLogger("Apm");
    }
}
