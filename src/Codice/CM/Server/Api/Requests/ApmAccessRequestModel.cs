/*
 * JSON body that carries the API key, under the name apmApiKey, when requesting APM access.
 */
using System.Reflection;

using Newtonsoft.Json;

namespace Codice.CM.Server.Api.Requests
{
    [Obfuscation(Exclude = true)]
    public class ApmAccessRequestModel
    {
        [JsonProperty("apmApiKey")]
        public string ApmApiKey { get; set; }
    }
}
