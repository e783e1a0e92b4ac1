/*
 * JSON body carrying the array of merge rules to save.
 */
using Codice.CM.Server.MergeRules;

using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class SaveMergeRulesRequest
    {
        [JsonProperty("mergeRules")]
        public MergeRule[] MergeRules { get; set; }
    }
}
