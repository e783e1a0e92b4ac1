/*
 * Sends HTTP calls to the server given at construction, on behalf of the APM and event-tracking
 * senders. ObtainApmAccess posts the stored API key as JSON to /api/apm with HttpWebRequest, and
 * turns a WebException into a plain Exception whose message comes from the server's error JSON
 * when that can be read. PutEvents sends the caller's stream with PUT to /api/event through
 * HttpClient with an x-api-key header, and reports failures in its returned response instead of
 * throwing. Both paths deserialize the reply body with Json.NET and log through the same logger.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CodiceApp.EventTracking;
using Codice.CM.Server.Api.Requests;
using Codice.CM.Server.Api.Responses;
using Codice.LogWrapper;
using Codice.CM.Server.Apm;

namespace Codice.CM.Server.Api
{
    public class RestApi
        : SendApmData.IApmRestApi,
          EventSender.IRestApi
    {
        /// <summary>
        /// serverUrl must be absolute, or the Uri constructor throws; because templates such as
        /// "/api/apm" start with a slash, they replace any path that serverUrl carries.
        /// </summary>
        public RestApi(string serverUrl, string apiKey)
        {
            mBaseUri = new Uri(serverUrl);
            mApiKey = apiKey;
        }

        ApmAccessResponseModel SendApmData.IApmRestApi.ObtainApmAccess()
        {
            Uri endpoint = ApiUris.GetFullUri(mBaseUri, "/api/apm");

            return Internal.MakeApiRequest<ApmAccessRequestModel, ApmAccessResponseModel>(
                endpoint, HttpMethod.Post, new ApmAccessRequestModel()
                {
                    ApmApiKey = mApiKey
                });
        }

        RegisterEventsResponse EventSender.IRestApi.PutEvents(Stream stream)
        {
            Uri endpoint = ApiUris.GetFullUri(mBaseUri, "/api/event");

            try
            {
                RegisterEventsResponse result = SendFile<RegisterEventsResponse>(
                    endpoint, HttpMethod.Put, stream);

                return result;
            }
            catch (Exception ex)
            {
                LogException(endpoint, ex.Message, ex.StackTrace);

                // Failures reach the caller only through this response, with ErrorCodeValue 1 and
                // the exception message.
                return new RegisterEventsResponse() { ErrorCodeValue = 1, Message = ex.Message };
            }
        }

        /// <summary>
        /// Uses PUT when asked and POST for any other method, blocks on each async call, and
        /// deserializes the reply text into T; disposing fileBody also disposes the caller's
        /// stream, so that stream cannot be reused after this call.
        /// </summary>
        static T SendFile<T>(Uri endpoint, HttpMethod httpMethod, Stream stream)
        {
            using (HttpClient client = new HttpClient())
            {
                using (StreamContent fileBody = new StreamContent(stream))
                {
                    client.DefaultRequestHeaders.Add("x-api-key", SECURITY_TOKEN);

                    HttpResponseMessage response;
                    if (httpMethod == HttpMethod.Put)
                    {
                        response = client.PutAsync(endpoint, fileBody).GetAwaiter().GetResult();
                    }
                    else
                    {
                        response = client.PostAsync(endpoint, fileBody).GetAwaiter().GetResult();
                    }

                    string resultContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    return JsonConvert.DeserializeObject<T>(resultContent);
                }
            }
        }

        static class Internal
        {
            /// <summary>
            /// Error HTTP statuses surface from GetResponse as WebException and are rethrown as a
            /// new Exception carrying the server's error message; any other exception is logged
            /// here and rethrown unchanged.
            /// </summary>
            internal static TRes MakeApiRequest<TReq, TRes>(Uri endpoint, HttpMethod httpMethod, TReq body)
            {
                try
                {
                    HttpWebRequest request = CreateWebRequest(endpoint, httpMethod, body);
                    return GetResponse<TRes>(request);
                }
                catch (WebException wex)
                {
                    throw WebServiceException.AdaptException(endpoint, wex);
                }
                catch (Exception ex)
                {
                    LogException(endpoint, ex.Message, ex.StackTrace);
                    throw;
                }
            }

            static HttpWebRequest CreateWebRequest<TReq>(Uri endpoint, HttpMethod httpMethod, TReq body)
            {
                HttpWebRequest result = WebRequest.CreateHttp(endpoint);
                result.Method = httpMethod.Method;
                result.ContentType = "application/json";

                // The body must be written before GetResponse is called, so it is written while
                // the request is built; errors in this step reach the same catch blocks in
                // MakeApiRequest.
                WriteBody(result, body);

                return result;
            }

            static void WriteBody(WebRequest request, object body)
            {
                // Disposing the writer flushes the JSON and closes the request stream, which has
                // to happen before the request can be completed by GetResponse.
                using (Stream s = request.GetRequestStream())
                {
                    using (StreamWriter jsonStreamWriter = new StreamWriter(s))
                    {
                        string bodyInJson = JsonConvert.SerializeObject(body);

                        mLog.WarnFormat("{0}", request.RequestUri);

                        jsonStreamWriter.Write(bodyInJson);
                    }
                }
            }

            static TRes GetResponse<TRes>(WebRequest request)
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string bodyInJson = reader.ReadToEnd();

                        return JsonConvert.DeserializeObject<TRes>(bodyInJson);
                    }
                }
            }
        }

        static class WebServiceException
        {
            internal static Exception AdaptException(Uri endpoint, WebException ex)
            {
                string message = GetExceptionMessage(endpoint, ex);

                LogException(endpoint, message, ex.StackTrace);

                return new Exception(message);
            }

            static string GetExceptionMessage(Uri endpoint, WebException ex)
            {
                // When no HttpWebResponse came back, as with a connection failure, the
                // WebException's own message is used.
                HttpWebResponse response = ex.Response as HttpWebResponse;

                if (response == null)
                    return ex.Message;

                // If the error body cannot be parsed, for example because it is not JSON, the
                // problem is logged and the WebException message is used instead.
                try
                {
                    return ReadErrorMessageFromRespose(response);
                }
                catch(Exception ex2)
                {
                    mLog.ErrorFormat(
                        "There was an error reading the exception error message for request '{0}'. Error: {1} ",
                        endpoint, ex2.Message);
                    return ex.Message;
                }
            }

            /// <summary>
            /// Expects a body shaped like {"error":{"message":"..."}} and returns the inner
            /// message.
            /// </summary>
            static string ReadErrorMessageFromRespose(HttpWebResponse response)
            {
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    JObject json = JsonConvert.DeserializeObject<JObject>(streamReader.ReadToEnd());
                    return json.Value<JObject>("error").Value<string>("message");
                }
            }
        }

        /// <summary>
        /// The message goes to the error log and the stack trace only to the debug log.
        /// </summary>
        static void LogException(Uri endpoint, string message, string stackTrace)
        {
            mLog.ErrorFormat(
                "There was an error while calling '{0}': {1}",
                endpoint, message);

            mLog.DebugFormat("StackTrace:{0}{1}",
                Environment.NewLine,
                stackTrace);
        }

        readonly Uri mBaseUri;
        readonly string mApiKey;
        const string SECURITY_TOKEN = "YOUR_SECURITY_TOKEN";

        static readonly ILog mLog = LogManager.GetLogger("RestApi");
    }
}
