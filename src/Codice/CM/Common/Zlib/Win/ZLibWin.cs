/*
 * Two P/Invoke bindings to the native zlib library, both implementing IZLibCompression. ZLibWin32
 * loads the library named zlib and ZLibWin64 the one named zlib64, and their members are otherwise
 * identical. Each public method passes its arguments unchanged to the matching zlib function, so
 * the standard zlib contracts apply. destLength enters as the capacity of dest and comes back as
 * the number of bytes written.
 */
using System;
using System.Runtime.InteropServices;

using Codice.CM.Common.Zlib.Types;

namespace Codice.CM.Common.Zlib.Win
{
    public class ZLibWin32 : IZLibCompression
    {
        /// <summary>
        /// zlibVersion returns a pointer to a constant string owned by the native library. It is
        /// copied with PtrToStringAnsi and is never freed here.
        /// </summary>
        [DllImport("zlib", EntryPoint = "zlibVersion")]
        static extern IntPtr zlibVersion();

        [DllImport("zlib", EntryPoint = "compress")]
        static extern ZLibError compress(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength);

        /// <summary>
        /// compress2 takes an explicit compression level, while compress uses zlib's default level.
        /// </summary>
        [DllImport("zlib", EntryPoint = "compress2")]
        static extern ZLibError compress2(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength,
            ZLibCompressionLevel level);

        /// <summary>
        /// destLen must give the capacity of dest. If the uncompressed data does not fit, zlib
        /// reports an error code instead of completing.
        /// </summary>
        [DllImport("zlib", EntryPoint = "uncompress")]
        static extern ZLibError uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen);

        public string ZlibVersion()
        {
            return Marshal.PtrToStringAnsi(zlibVersion());
        }

        public ZLibError Compress(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength)
        {
            return compress(dest, ref destLength, source, sourceLength);
        }

        public ZLibError Compress2(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength,
            ZLibCompressionLevel level)
        {
            return compress2(dest, ref destLength, source, sourceLength, level);
        }

        public ZLibError Uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen)
        {
            return uncompress(dest, ref destLen, source, sourceLen);
        }
    }

    /// <summary>
    /// Same members as ZLibWin32, bound to zlib64. ZLib picks this class when pointers are 8 bytes.
    /// </summary>
    public class ZLibWin64 : IZLibCompression
    {
        [DllImport("zlib64", EntryPoint = "zlibVersion")]
        static extern IntPtr zlibVersion();

        [DllImport("zlib64", EntryPoint = "compress")]
        static extern ZLibError compress(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength);

        [DllImport("zlib64", EntryPoint = "compress2")]
        static extern ZLibError compress2(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength,
            ZLibCompressionLevel level);

        [DllImport("zlib64", EntryPoint = "uncompress")]
        static extern ZLibError uncompress(
            byte[] dest,
            ref int destLen,
            byte[] source,
            int sourceLen);

        public string ZlibVersion()
        {
            return Marshal.PtrToStringAnsi(zlibVersion());
        }

        public ZLibError Compress(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength)
        {
            return compress(dest, ref destLength, source, sourceLength);
        }

        public ZLibError Compress2(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength,
            ZLibCompressionLevel level)
        {
            return compress2(dest, ref destLength, source, sourceLength, level);
        }

        public ZLibError Uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen)
        {
            return uncompress(dest, ref destLen, source, sourceLen);
        }
    }
}
