/*
 * JSON body for editing an organization; the name key maps to NewName, alongside a status string.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class EditOrganizationRequest
    {
        [JsonProperty("name")]
        public string NewName { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
