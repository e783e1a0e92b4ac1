/*
 * JSON body naming the organizations whose usage is to be calculated.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class CalculateOrganizationsUsageRequest
    {
        [JsonProperty("organizationNames")]
        public string[] OrganizationNames { get; set; }
    }
}
