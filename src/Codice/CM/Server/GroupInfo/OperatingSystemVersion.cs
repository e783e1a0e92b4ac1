using System;

using Codice.Utils;

namespace Codice.CM.Server.GroupInfo
{
    /// <summary>
    /// The Windows version this process runs on, as an OSVersion value that can be compared by
    /// release order. Versions newer than the last one listed count as that one.
    /// </summary>
    internal static class OperatingSystemVersion
    {
        internal static OSVersion Current
        {
            get
            {
                Version v = Environment.OSVersion.Version;

                if (v.Major < 5)
                    return v.Minor == 51 ? OSVersion.WinNT351 : OSVersion.WinNT4;

                if (v.Major == 5)
                {
                    if (v.Minor == 0)
                        return OSVersion.Win2000;
                    return v.Minor == 1 ? OSVersion.WinXP : OSVersion.Win2003;
                }

                if (v.Major == 6 && v.Minor == 0)
                    return OSVersion.Vista;

                return OSVersion.Win7;
            }
        }
    }
}
