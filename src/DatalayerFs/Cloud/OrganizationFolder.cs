/*
 * Converts between organization ids and folder names of the form org_<id>, where Parse returns 0
 * for names that do not parse.
 */
using System;

namespace DatalayerFs.Cloud
{
    internal static class OrganizationFolder
    {
        internal static string Get(uint orgId)
        {
            return ORG_PREFIX + orgId.ToString();
        }

        /// <summary>
        /// The prefix match ignores case, so "ORG_42" gives 42, while "org_x" gives 0.
        /// </summary>
        internal static uint Parse(ReadOnlySpan<char> name)
        {
            if (!name.StartsWith(ORG_PREFIX, StringComparison.OrdinalIgnoreCase))
                return 0;

            if (!uint.TryParse(name.Slice(ORG_PREFIX.Length), out uint orgId))
                return 0;

            return orgId;
        }

        const string ORG_PREFIX = "org_";
    }
}
