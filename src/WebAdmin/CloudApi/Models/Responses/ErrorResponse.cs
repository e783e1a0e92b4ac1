/*
 * JSON error envelope whose error object holds a code and message; the other responses reuse
 * ErrorFields.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class ErrorResponse
    {
        public class ErrorFields
        {
            [JsonProperty("errorCode")]
            public string ErrorCode { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// Leaves Error null.
        /// </summary>
        public ErrorResponse()
        {
        }

        /// <summary>
        /// Fills Error at once, so new ErrorResponse(code, msg) serializes with both fields set.
        /// </summary>
        public ErrorResponse(string code, string message)
        {
            Error = new ErrorFields
            {
                ErrorCode = code,
                Message = message,
            };
        }

        [JsonProperty("error")]
        public ErrorFields Error { get; set; }
    }
}
