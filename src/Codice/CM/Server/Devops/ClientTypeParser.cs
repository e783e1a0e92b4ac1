/*
 * Maps plug type text to PlugType, accepting the short aliases "ci", "is" and "nt" in any letter
 * case before falling back to a case-insensitive enum name match.
 */
using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.Devops
{
    internal static class ClientTypeParser
    {
        internal static bool TryParse(string typeText, out PlugType type)
        {
            if ("ci".Equals(typeText, StringComparison.InvariantCultureIgnoreCase))
            {
                type = PlugType.ContinuousIntegration;
                return true;
            }

            if ("is".Equals(typeText, StringComparison.InvariantCultureIgnoreCase))
            {
                type = PlugType.IssueTracker;
                return true;
            }

            if ("nt".Equals(typeText, StringComparison.InvariantCultureIgnoreCase))
            {
                type = PlugType.Notifier;
                return true;
            }

            // Enum.TryParse also accepts numeric strings, so "0" parses; for null or unknown names
            // it returns false and leaves type at its default.
            return Enum.TryParse(typeText, true, out type);
        }
    }
}
