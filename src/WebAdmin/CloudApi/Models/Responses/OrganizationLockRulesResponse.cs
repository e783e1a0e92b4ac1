/*
 * JSON lock rules for an organization: one global rules string plus per-repository rule strings,
 * with an error block.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class OrganizationLockRulesResponse
    {
        public class Repository
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("rules")]
            public string Rules { get; set; }
        }

        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }


        /// <summary>
        /// Both start empty, so an organization with no rules serializes as "" and [] instead of
        /// null.
        /// </summary>
        [JsonProperty("globalRules")]
        public string GlobalRules { get; set; } = string.Empty;

        [JsonProperty("repositories")]
        public List<Repository> Repositories { get; set; } = new List<Repository>();

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
