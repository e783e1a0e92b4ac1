/*
 * JSON usage for one organization: a total plus each repository's name and size.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class OrganizationUsageResponse
    {
        /// <summary>
        /// Public fields, not properties; JsonProperty works on both.
        /// </summary>
        public class Repository
        {
            [JsonProperty("name")]
            public string Name;

            [JsonProperty("size")]
            public ulong Size;
        }

        /// <summary>
        /// The setter is internal, so only this assembly can set it in code.
        /// </summary>
        [JsonProperty("organizationName")]
        public string OrganizationName { get; internal set; }

        [JsonProperty("total")]
        public ulong Total;

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }

        [JsonProperty("repositories")]
        public List<Repository> Repositories = new List<Repository>();
    }
}
