/*
 * Reads a configuration flag that may arrive as a JSON boolean or as the text "yes" or "no" in any
 * letter case.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.Devops
{
    internal static class ReadBooleanConfigFieldFromJson
    {
        internal static bool Read(JToken token)
        {
            // server is returning a boolean in JToken and cloud edition returns string
            if (token.Type == JTokenType.Boolean)
                return token.Value<bool>();

            // Any other token type, such as a number or a null token, throws
            // NotSupportedException.
            if (token.Type != JTokenType.String)
                throw new NotSupportedException(string.Format("Value {0} is not supported", token.ToString()));

            string value = token.Value<string>();
            if ("yes".Equals(value, StringComparison.InvariantCultureIgnoreCase))
                return true;

            if ("no".Equals(value, StringComparison.InvariantCultureIgnoreCase))
                return false;

            // Other strings throw too, so "true" as text is rejected.
            throw new NotSupportedException(string.Format("Value {0} is not supported", value));
        }
    }
}
