/*
 * JSON reply to an APM access request. SendApmData passes its endpoint URL, access token and
 * organization name on to the Elasticsearch sender.
 */
using System.Reflection;

using Newtonsoft.Json;

namespace Codice.CM.Server.Api.Responses
{
    [Obfuscation(Exclude = true)]
    public class ApmAccessResponseModel
    {
        [JsonProperty("endPointUrl")]
        public string EndPointUrl { get; set; }

        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }
    }
}
