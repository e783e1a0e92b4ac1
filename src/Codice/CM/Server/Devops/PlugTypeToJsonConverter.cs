/*
 * Reads and writes PlugType values in JSON for Newtonsoft.Json. On input it accepts integers,
 * short text aliases or enum names; on output it writes lower-case text.
 */
using System;
using System.Reflection;

using Newtonsoft.Json;

namespace Codice.CM.Server.Devops
{
    public class PlugTypeToJsonConverter : JsonConverter
    {
        /// <summary>
        /// Applies only to the PlugType enum; other enums and non-enum types are left to other
        /// converters.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            if (!objectType.GetTypeInfo().IsEnum)
                return false;

            return objectType == typeof(PlugType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null reads as ContinuousIntegration rather than failing.
            if (reader.TokenType == JsonToken.Null)
                return PlugType.ContinuousIntegration;

            try
            {
                // Integers are cast directly to PlugType.
                if (reader.TokenType == JsonToken.Integer)
                    return (PlugType)Convert.ToInt32(reader.Value);

                if (reader.TokenType == JsonToken.String)
                {
                    string typeText = reader.Value.ToString();
                    if (ClientTypeParser.TryParse(typeText, out PlugType type))
                        return type;
                }
            }
            catch (Exception ex)
            {
                // Conversion errors are rethrown with the offending value in the message; the
                // original exception is not kept as the inner exception.
                throw new Exception(string.Format(
                    "Error converting value '{0}' to plug type. Error:{1}",
                    reader.Value, ex.Message));
            }

            // Reached for other token types and for strings ClientTypeParser rejects, such as
            // "xyz".
            throw new Exception(string.Format(
                "Unexpected value '{0}' for plug type.",
                reader.Value));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            PlugType type = (PlugType)value;
            switch (type)
            {
                // "ci" reads back through the alias in ClientTypeParser; the other three texts
                // read back as case-insensitive enum names.
                case PlugType.ContinuousIntegration: writer.WriteValue("ci"); break;
                case PlugType.IssueTracker: writer.WriteValue("issuetracker"); break;
                case PlugType.Notifier: writer.WriteValue("notifier"); break;
                case PlugType.Mergebot: writer.WriteValue("mergebot"); break;
                default:
                    // Any other member is passed to the writer unchanged.
                    writer.WriteValue(value);
                    break;
            }
        }
    }
}
