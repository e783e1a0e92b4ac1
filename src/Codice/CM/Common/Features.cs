/*
 * Long-backed feature flags; UnlimitedUsers is 24, which is Apm (8) together with 16.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum Features : long
    {
        None = 0,
        Unity3D = 1,
        PlasticTube = 1 << 1,
        Floating = 1 << 2,
        Apm = 1 << 3,
        UnlimitedUsers = 24
    }
}
