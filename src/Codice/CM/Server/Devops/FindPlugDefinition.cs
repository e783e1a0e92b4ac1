/*
 * Runs the same case-insensitive first-match scan as FindMergebotDefinition over a PlugDefinition
 * list, returning null when no Name matches.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    public static class FindPlugDefinition
    {
        public static PlugDefinition Find(string plug, List<PlugDefinition> definitions)
        {
            foreach (PlugDefinition definition in definitions)
            {
                if (definition.Name.Equals(plug, STRING_COMPARISON))
                    return definition;
            }

            return null;
        }

        const StringComparison STRING_COMPARISON = StringComparison.OrdinalIgnoreCase;
    }
}
