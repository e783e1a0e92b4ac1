/*
 * Returns the owner SEID for a given SOT value.
 */
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public interface ISOTLocator
    {
        SEID GetOwnerFromSOT(SOT sot);
    }
}
