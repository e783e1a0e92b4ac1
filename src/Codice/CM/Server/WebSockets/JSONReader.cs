/*
 * Reads top-level properties from JSON text, turning every parse or conversion failure into an
 * empty result instead of an exception.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.WebSockets
{
    internal static class JSONReader
    {
        /// <summary>
        /// A missing property gives null while a failure gives an empty string, so callers testing
        /// IsNullOrEmpty treat both alike. A non-string scalar is converted: {"key":5} returns "5".
        /// </summary>
        internal static string ReadProperty(string message, string name)
        {
            try
            {
                JObject jsonMessage = JObject.Parse(message);
                return jsonMessage.Value<string>(name);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A missing or null property gives an empty list. An element that cannot convert to
        /// string, such as a nested object, throws inside the loop, so the whole call returns an
        /// empty list and discards elements already read.
        /// </summary>
        internal static List<string> ReadPropertyList(string message, string name)
        {
            try
            {
                JObject jsonMessage = JObject.Parse(message);
                JArray propertyList = jsonMessage.Value<JArray>(name);

                List<string> result = new List<string>();

                if (propertyList == null)
                    return result;

                foreach(string property in propertyList)
                {
                    result.Add(property);
                }

                return result;
            }
            catch
            {
                return new List<string>();
            }
        }
    }
}
