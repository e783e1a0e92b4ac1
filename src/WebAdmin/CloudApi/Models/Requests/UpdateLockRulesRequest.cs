/*
 * JSON body pairing a name with its lock rules, both sent as plain strings.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class UpdateLockRulesRequest
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("rules")]
        public string Rules { get; set; }
    }
}
