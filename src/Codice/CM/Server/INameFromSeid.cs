/*
 * Returns the name that belongs to a given SEID.
 */
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public interface INameFromSeid
    {
        string GetNameFromSeid(SEID seid);
    }
}
