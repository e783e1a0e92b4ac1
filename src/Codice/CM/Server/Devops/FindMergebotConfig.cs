/*
 * Linear search that returns the first MergebotConfig whose Name equals the given name, ignoring
 * case, or null when none matches, including for an empty list.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    public static class FindMergebotConfig
    {
        public static MergebotConfig Find(string name, List<MergebotConfig> mergebots)
        {
            foreach (MergebotConfig mergebot in mergebots)
            {
                if (mergebot.Name.Equals(name, STRING_COMPARISON))
                    return mergebot;
            }

            return null;
        }

        const StringComparison STRING_COMPARISON = StringComparison.OrdinalIgnoreCase;
    }
}
