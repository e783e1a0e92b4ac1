/*
 * Checks an email and password against a fixed remote login endpoint by posting them as JSON with
 * grant_type "password" and reading the JSON reply. Login returns true only when the reply carries
 * a non-empty access token. On an HTTP error that has a body, it returns false and passes the
 * server's message out through error. The nested classes map request and reply fields to the
 * endpoint's JSON names.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

using Newtonsoft.Json;

namespace Codice.CM.Server.CloudProvider
{
    internal class LoginToUnity
    {
        internal static bool Login(string email, string passwd, out string error)
        {
            Uri uri = new Uri(UNITY_LOGIN_ENDPOINT);
            HttpWebRequest request = WebRequest.CreateHttp(uri);
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
                new LoginRequest { UserName = email, Password = passwd }));
            request.ContentLength = data.Length;

            // The body is written before the try block, so failures while opening or writing the
            // request stream are not caught here and reach the caller.
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            // Assigned before any return inside the try, so callers get an empty string on success
            // and on failures that carry no message.
            error = string.Empty;
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string json = reader.ReadToEnd();

                        if (string.IsNullOrEmpty(json))
                            return false;

                        LoginResponse r = JsonConvert.DeserializeObject<LoginResponse>(json);

                        // A well-formed reply that lacks access_token counts as a failed login.
                        return !string.IsNullOrEmpty(r.AccessToken);
                    }
                }
            }
            catch (WebException e)
            {
                // When there is no HTTP response at all, as with a connection failure, the method
                // returns false and error stays empty.
                if (e.Response == null)
                    return false;

                using (var errorResponse = e.Response)
                {
                    using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        string json = reader.ReadToEnd();

                        if (string.IsNullOrEmpty(json))
                            return false;

                        LoginResponse r = JsonConvert.DeserializeObject<LoginResponse>(json);
                        // Only the message field is taken from the error body, and it is null if
                        // the body lacks that field.
                        error = r.Message;
                        return false;
                    }
                }
            }
        }

        public class LoginRequest
        {
            private const string DefaultGrantType = "password";

            [JsonProperty("username")]
            public string UserName;
            [JsonProperty("password")]
            public string Password;
            [JsonProperty("grant_type")]
            public string GrantType = DefaultGrantType;
        }

        /// <summary>
        /// Used for both success and error replies; fields missing from a reply keep their
        /// defaults, such as 0 for ExpiresIn.
        /// </summary>
        public class LoginResponse
        {
            [JsonProperty("access_token")]
            public string AccessToken;
            [JsonProperty("refresh_token")]
            public string RefreshToken;
            [JsonProperty("expires_in")]
            public int ExpiresIn;
            [JsonProperty("message")]
            public string Message;
            [JsonProperty("code")]
            public string Code;
        }

        const string UNITY_LOGIN_ENDPOINT = "https://api.unity.com/v1/core/api/login";
    }
}
