/*
 * JSON body for creating an organization, carrying its numeric id, name, owner and source path.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class CreateOrganizationRequest
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        /// <summary>
        /// The JSON key is name, not organizationName.
        /// </summary>
        [JsonProperty("name")]
        public string OrganizationName { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonProperty("onlyRegister")]
        public bool OnlyRegister { get; set; }

        [JsonProperty("sourcePath")]
        public string SourcePath { get; set; }
    }
}
