/*
 * Returns the first PlugConfig whose Name matches, ignoring case, scanning the list in order, or
 * null when no entry matches.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    public static class FindPlugConfig
    {
        public static PlugConfig Find(string name, List<PlugConfig> plugs)
        {
            foreach (PlugConfig plug in plugs)
            {
                if (plug.Name.Equals(name, STRING_COMPARISON))
                    return plug;
            }

            return null;
        }

        const StringComparison STRING_COMPARISON = StringComparison.OrdinalIgnoreCase;
    }
}
