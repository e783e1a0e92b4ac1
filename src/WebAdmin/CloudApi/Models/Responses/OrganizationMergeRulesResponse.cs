/*
 * JSON answer pairing an organization name with its merge rules and an error block.
 */
using Codice.CM.Server.MergeRules;

using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class OrganizationMergeRulesResponse
    {
        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }

        [JsonProperty("mergeRules")]
        public MergeRule[] MergeRules { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
