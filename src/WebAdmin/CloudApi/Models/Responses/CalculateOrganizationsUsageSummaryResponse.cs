/*
 * JSON summary of tree, database and data sizes with an error block.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class CalculateOrganizationsUsageSummaryResponse
    {
        /// <summary>
        /// These internal properties still serialize because JsonProperty opts them in.
        /// </summary>
        [JsonProperty("treeSize")]
        internal ulong TreeSize { get; set; }

        [JsonProperty("databaseSize")]
        internal ulong DatabaseSize { get; set; }

        [JsonProperty("dataSize")]
        internal ulong DataSize { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
