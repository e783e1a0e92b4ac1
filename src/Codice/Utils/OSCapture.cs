/*
 * Groups the enums that describe a Windows installation: version, platform id, service-pack build
 * number, suite flags and product type.
 */
using System;

namespace Codice.Utils
{
    public enum OSVersion
    {
        Win32s,
        Win95,
        Win98,
        WinME,
        WinNT351,
        WinNT4,
        Win2000,
        WinXP,
        Win2003,
        WinXPx64,
        WinCE,
        Vista,
        Win2008,
        Win2008R2,
        Win7
    }

    public enum OSPlatformId
    {
        Win32s,
        Win32Windows,
        Win32NT,
        WinCE
    }

    /// <summary>
    /// Every member except None has an explicit build number, so casting 2600 yields WinXPSP2; None
    /// is zero.
    /// </summary>
    public enum OSBuildNumber
    {
        None,            // No Service Pack has been installed.
        Win2000SP4 = 2195,  // Service Pack 4
        WinXPSP2 = 2600,    // Service Pack 2
        Win2003SP1 = 3790	   // Service Pack 1
    }

    /// <summary>
    /// Flags lets suites combine. Every member except None is a distinct bit, so Enterprise |
    /// Terminal is 0x12; test a suite with HasFlag or a mask.
    /// </summary>
    [Flags]
    public enum OSSuites
    {
        None = 0x00000000,
        SmallBusiness = 0x00000001,
        Enterprise = 0x00000002,
        BackOffice = 0x00000004,
        Communications = 0x00000008,
        Terminal = 0x00000010,
        SmallBusinessRestricted = 0x00000020,
        EmbeddedNT = 0x00000040,
        Datacenter = 0x00000080,
        SingleUserTS = 0x00000100,
        Personal = 0x00000200,
        Blade = 0x00000400,
        EmbeddedRestricted = 0x00000800
    }

    public enum OSProductType
    {
        Invalid,
        Workstation,
        DomainController,
        Server
    }
}
