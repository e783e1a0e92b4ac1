/*
 * Maps between SEID values and their long numeric ids, in both directions.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Cloud
{
    public interface ISeidResolver
    {
        SEID GetSeid(long seidId);

        long GetSeidId(SEID seid);
    }
}
