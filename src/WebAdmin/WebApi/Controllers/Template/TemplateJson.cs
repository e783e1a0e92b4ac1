/*
 * Serializes a template tree as indented JSON with camelCase property names and omits null values,
 * so a leaf entry with no Items list is written without an items property.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Controllers.Template
{
    static class TemplateJson
    {
        internal static string Serialize(List<TemplateEntry> profileTemplate)
        {
            return JsonConvert.SerializeObject(profileTemplate, Formatting.Indented, mSerializerSettings);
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
