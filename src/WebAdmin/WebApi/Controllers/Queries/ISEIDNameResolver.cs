/*
 * Maps between SEIDs and names: one SEID to a name, many SEIDs to a dictionary of names,
 * optionally within an organization, and a name back to a SEID.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public interface ISeidNameResolver
    {
        string ResolveSeidName(SEID seid);

        Dictionary<SEID, string> ResolveSeidNames(IEnumerable<SEID> seids);

        Dictionary<SEID, string> ResolveSeidNames(
            string organization, IEnumerable<SEID> seids);

        SEID ResolveSeidFromName(string name);
    }
}
