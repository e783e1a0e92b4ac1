/*
 * Holds a plug's definition and converts it to and from JSON with Newtonsoft. Serialization writes
 * camelCase property names, and both directions use PlugTypeToJsonConverter for Type.
 * Deserialization relies on Newtonsoft's case-insensitive property matching, so camelCase files
 * read back into these fields.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

using Codice.LogWrapper;

using Newtonsoft.Json;

namespace Codice.CM.Server.Devops
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PlugDefinition
    {
        public string Name;
        public PlugType Type;
        public bool BuiltIn;
        public string DisplayName;
        public string Description;
        public string Command;
        public string Template;
        public string Icon;
    }

    internal static class PlugDefinitionJson
    {
        internal static string Serialize(PlugDefinition plug)
        {
            return JsonConvert.SerializeObject(
                plug, Formatting.Indented, mSerializerSettings);
        }

        /// <summary>
        /// Reads the whole file. Parse errors propagate; PlugDefinitionStorage.LoadPlug logs them
        /// and returns null.
        /// </summary>
        internal static PlugDefinition Deserialize(string definitionFilePath)
        {
            return JsonConvert.DeserializeObject<PlugDefinition>(
                File.ReadAllText(definitionFilePath),
                mDeserializerSettings);
        }

        /// <summary>
        /// Runs once before first use, so every call shares both settings objects.
        /// </summary>
        static PlugDefinitionJson()
        {
            mSerializerSettings = new JsonSerializerSettings
            {
                Converters = new List<JsonConverter> { new PlugTypeToJsonConverter() },
                ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver()
                {
                    NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy()
                }
            };

            mDeserializerSettings = new JsonSerializerSettings
            {
                Converters = new List<JsonConverter> { new PlugTypeToJsonConverter() },
            };
        }

        static JsonSerializerSettings mSerializerSettings;
        static JsonSerializerSettings mDeserializerSettings;
    }
}
