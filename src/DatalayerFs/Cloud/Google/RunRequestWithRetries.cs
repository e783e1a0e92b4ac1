/*
 * Runs an HTTP request delegate repeatedly until it returns a 2xx status, giving up after a fixed
 * number of attempts. Transport failures that surface as HttpRequestException are logged as
 * warnings and retried, as are status codes 401, 429 and 5xx. Each retry waits for a time taken
 * from retryWaitMsecs, and any other non-success code throws at once. RunAsync handles requests
 * that only report a status. RunWithResultAsync handles those that also hand back a value through
 * RequestWithResult.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Codice.LogWrapper;

namespace DatalayerFs.Cloud.Google
{
    internal static class RunRequestWithRetries
    {
        /// <summary>
        /// Lets a request delegate return both its status code and its payload; Result is only read
        /// when HttpCode is a success.
        /// </summary>
        internal class RequestWithResult<T>
        {
            internal HttpStatusCode HttpCode;
            internal T Result;
        }

        internal static async Task RunAsync(
            Func<Task<HttpStatusCode>> doRequest, string requestName)
        {
            // Counts failed attempts and indexes the wait table; the loop ends once it reaches
            // MAX_RETRIES, so there are at most five attempts and the table needs at least that
            // many entries.
            int retriesCount = 0;

            do
            {
                HttpStatusCode httpCode;

                try
                {
                    httpCode = await doRequest();
                }
                catch (HttpRequestException e)
                {
                    LogRetryForException(e, requestName, retriesCount);

                    await Task.Delay(retryWaitMsecs[retriesCount++]);
                    // In a do-while, continue jumps to the while condition, so exception failures
                    // count against the same limit as retryable status codes.
                    continue;
                }

                if (IsSuccessStatusCode(httpCode))
                    return;

                if (!CanRetry(httpCode))
                    throw BuildNoRetryableStatusCodeException(httpCode, requestName);

                LogRetryForHttpCode(httpCode, requestName, retriesCount);

                await Task.Delay(retryWaitMsecs[retriesCount++]);
            }
            while (retriesCount < MAX_RETRIES);

            // Reached only after MAX_RETRIES failed attempts, each followed by its wait.
            throw BuildMaxRetriesException(requestName);
        }

        internal static async Task<T> RunWithResultAsync<T>(
            Func<Task<RequestWithResult<T>>> doRequest, string requestName)
        {
            int retriesCount = 0;

            do
            {
                RequestWithResult<T> requestWithResult;

                try
                {
                    requestWithResult = await doRequest();
                }
                catch (HttpRequestException e)
                {
                    LogRetryForException(e, requestName, retriesCount);
                    await Task.Delay(retryWaitMsecs[retriesCount++]);
                    continue;
                }

                if (IsSuccessStatusCode(requestWithResult.HttpCode))
                    return requestWithResult.Result;

                if (!CanRetry(requestWithResult.HttpCode))
                    throw BuildNoRetryableStatusCodeException(requestWithResult.HttpCode, requestName);

                LogRetryForHttpCode(requestWithResult.HttpCode, requestName, retriesCount);

                await Task.Delay(retryWaitMsecs[retriesCount++]);
            }
            while (retriesCount < MAX_RETRIES);

            throw BuildMaxRetriesException(requestName);
        }

        static bool IsSuccessStatusCode(HttpStatusCode httpCode)
        {
            if (httpCode == HttpStatusCode.OK)
                return true;

            int statusCode = (int)httpCode;

            // Any code from 200 to 299 counts, for example 204 No Content succeeds.
            return statusCode >= 200 && statusCode < 300;
        }

        static bool CanRetry(HttpStatusCode httpCode)
        {
            int statusCode = (int)httpCode;

            switch (statusCode)
            {
                case 401:
                case 429:
                    return true;
            }

            // Apart from 401 and 429, only server errors 500 to 599 are retried; for example 404
            // or 403 throws on the first attempt.
            return statusCode >= 500 && statusCode < 600;
        }

        static Exception BuildMaxRetriesException(string requestName)
        {
            throw new Exception(string.Format(
                "Max retries reached for '{0}' request.", requestName));
        }

        static Exception BuildNoRetryableStatusCodeException(
            HttpStatusCode httpCode, string requestName)
        {
            throw new Exception(string.Format(
                "Response status code does for '{0}'not indicate success: {1} ({2}).",
                requestName, (int)httpCode, httpCode.ToString()));
        }

        static void LogRetryForHttpCode(
            HttpStatusCode httpCode, string requestName, int retry)
        {
            // retry + 1 shows the attempt as one-based, so the first failure logs 1/5.
            mLog.WarnFormat("Retrying '{0}' ({1}/{2}). Failed with http code {3} ({4}).",
                requestName, retry + 1, MAX_RETRIES, (int)httpCode, httpCode.ToString());
        }

        static void LogRetryForException(Exception e, string requestName, int retry)
        {
            mLog.WarnFormat("Retrying '{0}' ({1}/{2}). Failed with exception: {3}{4}{5}.",
                requestName, retry + 1, MAX_RETRIES, e.Message, Environment.NewLine, e.StackTrace);
        }

        /// <summary>
        /// Wait in milliseconds after zero-based failure n; for example the third failure waits
        /// 2000 ms before the next attempt.
        /// </summary>
        static int[] retryWaitMsecs = { 500, 1000, 2000, 5000, 1000 };

        const int MAX_RETRIES = 5;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
