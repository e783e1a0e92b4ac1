/*
 * JSON body with an encrypted password; deserialization fails if it is missing or null.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class UserOperationRequest
    {
        [JsonProperty("encryptedPassword")]
        [JsonRequired]
        public string EncryptedPassword { get; set; }
    }
}
