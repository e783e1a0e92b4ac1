/*
 * Repository as sent over the web API, with lowercase JSON names id, name and owner. RepId is kept
 * on the object but is never serialized.
 */
using Codice.CM.Common;
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class RepositoryModel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonIgnore]
        public RepId RepId { get; set; }
    }
}
