/*
 * Converts mergebot PlugDefinition objects to and from JSON text with Json.NET, using settings
 * built once in the static constructor. Both directions use PlugTypeToJsonConverter for the type
 * field, but only writing applies camelCase property names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using System.IO;

namespace Codice.CM.Server.Devops
{
    internal static class MergebotDefinitionJson
    {
        internal static string Serialize(PlugDefinition mergebot)
        {
            return JsonConvert.SerializeObject(
                mergebot, Formatting.Indented, mSerializerSettings);
        }

        internal static PlugDefinition Deserialize(string definitionFilePath)
        {
            // Json.NET matches property names case-insensitively when reading, so the camelCase
            // files written by Serialize still map onto PlugDefinition members.
            return JsonConvert.DeserializeObject<PlugDefinition>(
                File.ReadAllText(definitionFilePath), mDeserializerSettings);
        }

        static MergebotDefinitionJson()
        {
            JsonSerializerSettings serializerSettings = new JsonSerializerSettings
            {
                Converters = new JsonConverter[] { new PlugTypeToJsonConverter() },
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                }
            };
            // The static constructor runs before the first Serialize or Deserialize call, so both
            // settings are ready by then.
            mSerializerSettings = serializerSettings;

            JsonSerializerSettings deserializerSettings = new JsonSerializerSettings
            {
                Converters = new JsonConverter[] { new PlugTypeToJsonConverter() }
            };
            mDeserializerSettings = deserializerSettings;
        }

        static JsonSerializerSettings mSerializerSettings;
        static JsonSerializerSettings mDeserializerSettings;
    }
}
