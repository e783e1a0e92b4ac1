/*
 * JSON body with a new name; deserialization rejects it if newName is missing or null.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class GroupOperationRequest
    {
        [JsonProperty("newName")]
        [JsonRequired]
        public string NewName { get; set; }
    }
}
