/*
 * Combinable byte flags WkCloakedRulesFromClient (1) and CaseInsensitiveMatching (2); None clears
 * both.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum CloakedOptions : byte
    {
        None = 0,
        WkCloakedRulesFromClient = 1,
        CaseInsensitiveMatching = 1 << 1,
    }
}
