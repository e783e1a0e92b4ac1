/*
 * Static entry point for zlib compression that forwards every call to one platform-specific
 * IZLibCompression, chosen on first use and kept in a static field. Callers pass the same buffers
 * and in/out lengths as with the native zlib API.
 */
using System;

using Codice.CM.Common.Zlib.Types;
using Codice.CM.Common.Zlib.Unix;
using Codice.CM.Common.Zlib.Win;
using Codice.Utils;

namespace Codice.CM.Common.Zlib
{
    public static class ZLib
    {
        public static string GetZLibVersion()
        {
            return GetZlibInstance().ZlibVersion();
        }

        public static ZLibError Compress(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength)
        {
            return GetZlibInstance().Compress(dest, ref destLength, source, sourceLength);
        }

        public static ZLibError CompressWithLevel(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength,
            ZLibCompressionLevel level)
        {
            return GetZlibInstance().Compress2(dest, ref destLength, source, sourceLength, level);
        }

        public static ZLibError Uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen)
        {
            return GetZlibInstance().Uncompress(dest, ref destLen, source, sourceLen);
        }

        /// <summary>
        /// Order matters: macOS is checked before the general non-Windows case, so Mac gets
        /// ZLibUnix and other non-Windows systems get ZLibLinux. On Windows, the pointer size picks
        /// between the 64-bit and 32-bit bindings.
        /// </summary>
        static IZLibCompression GetZlibInstance()
        {
            if (mInstance != null)
                return mInstance;

            if (PlatformIdentifier.IsMac())
            {
                mInstance = new ZLibUnix();
                return mInstance;
            }

            if (!PlatformIdentifier.IsWindows())
            {
                mInstance = new ZLibLinux();
                return mInstance;
            }

            mInstance = Is64BitProcess() ?
                (IZLibCompression)new ZLibWin64() : (IZLibCompression)new ZLibWin32();

            return mInstance;
        }

        static bool Is64BitProcess()
        {
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, whatever the bitness of
            // the operating system.
            return IntPtr.Size == 8;
        }

        static IZLibCompression mInstance;
    }
}
