/*
 * Turns a list of merge reports into indented JSON with camelCase property names and leaves out
 * any property whose value is null. MergeReportsStorage uses it both to write new files and to
 * append to existing ones.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Controllers.Devops.Data.Mergebots
{
    static class MergeReportsJson
    {
        internal static string Serialize(List<MergeReport> mergeReport)
        {
            return JsonConvert.SerializeObject(mergeReport, Formatting.Indented, mSerializerSettings);
        }

        static JsonSerializerSettings mSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver()
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            },
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
