/*
 * Picks one platform-specific IInterop implementation on the first request and caches it in the
 * static field, so later requests get the same instance.
 */
using System;

namespace ClangSharp.Interop
{
    /// <summary>
    /// Resolves Clang interop.
    /// </summary>
    internal class InteropResolver
    {
        private static IInterop mInterop;

        internal static IInterop GetInterop()
        {
            if (mInterop == null)
            {
                mInterop = CreateInterop();
            }

            return mInterop;
        }

        private static IInterop CreateInterop()
        {
            // Any non-Windows platform gets the Unix implementation whatever its bitness; on
            // Windows, the process bitness chooses between the 64-bit and 32-bit ones.
            if (!IsWindowsPlatform())
            {
                return new InteropUnix();
            }
            else if (Environment.Is64BitProcess)
            {
                return new Interop64();
            }

            return new Interop32();
        }

        /// <summary>
        /// Private, so the class is used only through its static members.
        /// </summary>
        private InteropResolver()
        {
        }

        private static bool IsWindowsPlatform()
        {
            var platformID = Environment.OSVersion.Platform;
            // Only these three Win32 platform IDs count as Windows; any other value, such as Unix
            // or MacOSX, leads to the Unix implementation.
            return ((platformID == PlatformID.Win32NT)
                    || (platformID == PlatformID.Win32S)
                    || (platformID == PlatformID.Win32Windows));
        }
    }
}
