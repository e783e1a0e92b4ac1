/*
 * Implements IZLibCompression over zlib with the same dual 32-bit and 64-bit P/Invoke scheme as
 * ZLibLinux. The difference is that the library is named just "z", and the runtime's native
 * library probing supplies the platform's prefix and extension. The public methods widen the
 * caller's int length for the 64-bit entry points and narrow it back after the native call
 * returns.
 */
using System;
using System.Runtime.InteropServices;
using Codice.CM.Common.Zlib.Types;

namespace Codice.CM.Common.Zlib.Unix
{
    public class ZLibUnix : IZLibCompression
    {
        /// <summary>
        /// Evaluated once per process: when pointers are 8 bytes, every call goes through the
        /// Int64-length declarations.
        /// </summary>
        private static readonly bool use_64bit_signature =
            Marshal.SizeOf(Type.GetType("System.IntPtr")) == 8;

        [DllImport(LibName, EntryPoint = "zlibVersion")]
        private static extern IntPtr zlibVersion();

        /// <summary>
        /// The int and Int64 declarations bind to the same native symbols; only one set is ever
        /// called in a given process.
        /// </summary>
        [DllImport(LibName, EntryPoint = "compress")]
        private static extern ZLibError compress(byte[] dest, ref int destLength, byte[] source, int sourceLength);

        [DllImport(LibName, EntryPoint = "compress2")]
        private static extern ZLibError compress2(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength,
            ZLibCompressionLevel level);

        [DllImport(LibName, EntryPoint = "uncompress")]
        private static extern ZLibError uncompress64(byte[] dest, ref Int64 destLen, byte[] source, Int64 sourceLen);

        [DllImport(LibName, EntryPoint = "uncompress")]
        private static extern ZLibError uncompress32(byte[] dest, ref int destLen, byte[] source, int sourceLen);

        [DllImport(LibName, EntryPoint = "compress")]
        private static extern ZLibError compress64(byte[] dest, ref Int64 destLength, byte[] source, Int64 sourceLength);

        [DllImport(LibName, EntryPoint = "compress2")]
        private static extern ZLibError compress2_64(
            byte[] dest,
            ref Int64 destLength,
            byte[] source,
            Int64 sourceLength,
            ZLibCompressionLevel level);

        public string ZlibVersion()
        {
            return Marshal.PtrToStringAnsi(zlibVersion());
        }

        public ZLibError Compress(byte[] dest, ref int destLength, byte[] source, int sourceLength)
        {
            if (use_64bit_signature)
            {
                // destLength carries dest's capacity into zlib and the compressed size back out,
                // narrowed to int after the call.
                Int64 resultLength64 = destLength;
                ZLibError retval64 = compress64(dest, ref resultLength64, source, sourceLength);
                destLength = (int)resultLength64;

                return retval64;
            }

            int resultLength = destLength;
            ZLibError retval = compress(dest, ref resultLength, source, sourceLength);
            destLength = resultLength;

            return retval;
        }

        public ZLibError Compress2(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength,
            ZLibCompressionLevel level)
        {
            if (use_64bit_signature)
            {
                // This is the same length round-trip as Compress, with the level passed straight
                // through to compress2.
                Int64 resultLength64 = destLength;
                ZLibError retval64 = compress2_64(dest, ref resultLength64, source, sourceLength, level);
                destLength = (int)resultLength64;

                return retval64;
            }

            int resultLength = destLength;
            ZLibError retval = compress2(dest, ref resultLength, source, sourceLength, level);
            destLength = resultLength;

            return retval;
        }

        public ZLibError Uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen)
        {
            if (use_64bit_signature)
            {
                // The decompressed size comes back in destLen. A Z_BUF_ERROR result tells
                // Compression.Uncompress to retry with a bigger buffer.
                Int64 destSize = destLen;
                ZLibError retval = uncompress64(dest, ref destSize, source, sourceLen);
                destLen = (int)destSize;

                return retval;
            }
            else
            {
                int destSize = destLen;
                ZLibError retval = uncompress32(dest, ref destSize, source, sourceLen);
                destLen = destSize;

                return retval;
            }
        }

        const string LibName = "z";
    }
}
