/*
 * Converts ConfigEntry trees to and from Newtonsoft JSON objects.
 */
using Newtonsoft.Json.Linq;

using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.Config;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    internal static class JsonConfig
    {
        /// <summary>
        /// Entries without Items become string properties and entries with Items become nested
        /// objects, so an empty Items list gives {}. JObject.Add throws if two entries share a
        /// name.
        /// </summary>
        internal static JObject BuildJsonObject(List<ConfigEntry> configEntries)
        {
            var resultObject = new JObject();
            foreach (var configEntry in configEntries)
            {
                if (configEntry.Items == null)
                {
                    resultObject.Add(new JProperty(configEntry.Name, configEntry.Value));
                    continue;
                }

                resultObject.Add(configEntry.Name, BuildJsonObject(configEntry.Items));
            }

            return resultObject;
        }

        /// <summary>
        /// Object values become entries with nested items. Every other value is read as a string,
        /// so the JSON number 5 comes back as the text 5.
        /// </summary>
        internal static List<ConfigEntry> ReadJsonObject(JObject obj)
        {
            var result = new List<ConfigEntry>();
            foreach (var kvp in obj)
            {
                string name = kvp.Key;
                ConfigEntry entry = kvp.Value.Type == JTokenType.Object ?
                    new ConfigEntry(name, ReadJsonObject(kvp.Value.Value<JObject>())) :
                    new ConfigEntry(name, kvp.Value.Value<string>());

                result.Add(entry);
            }

            return result;
        }
    }
}
