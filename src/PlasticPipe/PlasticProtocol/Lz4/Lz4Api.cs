/*
 * Exposes three raw-pointer LZ4 block operations and picks an implementation on each call. On
 * Windows it calls a native library: lz4X64.dll in a 64-bit process and lz4X86.dll otherwise. On
 * other platforms, compression and decompression go to the managed K4os codec and high compression
 * throws. Callers must pin their buffers and pass pointers together with the sizes that bound each
 * buffer.
 */
using System;
using System.Runtime.InteropServices;
using Codice.Utils;
using K4os.Compression.LZ4;

namespace PlasticPipe.PlasticProtocol.Lz4
{
    public static class Lz4Api
    {
        /// <summary>
        /// P/Invoke resolves each DLL only when one of its functions is first called, so a process
        /// needs only the library that matches its own bitness.
        /// </summary>
        [DllImport("lz4X86.dll", EntryPoint = "dll_LZ4_compress", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int LZ4_compress_x86(byte* source, byte* destination, int sourceSize, int maxDestSize);

        [DllImport("lz4X86.dll", EntryPoint = "dll_LZ4_compressHC", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int LZ4_compressHC_x86(byte* source, byte* destination, int size);

        [DllImport("lz4X86.dll", EntryPoint = "dll_LZ4_uncompress", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int LZ4_uncompress_x86(byte* source, byte* destination, int compressedSize, int maxDecompressedSize);

        [DllImport("lz4X64.dll", EntryPoint = "dll_LZ4_compress", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int LZ4_compress_x64(byte* source, byte* destination, int sourceSize, int maxDestSize);

        [DllImport("lz4X64.dll", EntryPoint = "dll_LZ4_compressHC", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int LZ4_compressHC_x64(byte* source, byte* destination, int size);

        [DllImport("lz4X64.dll", EntryPoint = "dll_LZ4_uncompress", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int LZ4_uncompress_x64(byte* source, byte* destination, int compressedSize, int maxDecompressedSize);

        /// <summary>
        /// Elsewhere the managed LZ4 codec does the work: the same block format as the native
        /// LZ4_compress_default and LZ4_decompress_safe, with no native library to install.
        /// </summary>
        private static unsafe int LZ4_compress_default(byte* source, byte* destination, int sourceSize, int maxDestSize)
        {
            return LZ4Codec.Encode(source, sourceSize, destination, maxDestSize);
        }

        private static unsafe int LZ4_decompress_safe(byte* source, byte* destination, int compressedSize, int maxDecompressedSize)
        {
            return LZ4Codec.Decode(source, compressedSize, destination, maxDecompressedSize);
        }

        /// <summary>
        /// Returns the compressed byte count. PlasticLz4Stream treats zero or less, or a count
        /// above the input size, as failure and sends that data uncompressed.
        /// </summary>
        public static unsafe int LZ4_compress(byte* source, byte* destination, int sourceSize, int maxDestSize)
        {
            if (PlatformIdentifier.IsWindows())
            {
                if (Is64BitProcess())
                    return LZ4_compress_x64(source, destination, sourceSize, maxDestSize);
                return LZ4_compress_x86(source, destination, sourceSize, maxDestSize);
            }

            return LZ4_compress_default(source, destination, sourceSize, maxDestSize);
        }

        public static unsafe int LZ4_compressHC(byte* source, byte* destination, int size)
        {
            if (PlatformIdentifier.IsWindows())
            {
                if (Is64BitProcess())
                    return LZ4_compressHC_x64(source, destination, size);
                return LZ4_compressHC_x86(source, destination, size);
            }

            // There is no managed fallback for high compression, so this call fails on every
            // platform but Windows.
            throw new NotImplementedException("High compression is not yet available on Unix-alike OSs.");
        }

        /// <summary>
        /// maxDecompressedSize bounds the writes into destination, and the result is the
        /// decompressed length; PlasticLz4Stream treats zero or less as an error.
        /// </summary>
        public static unsafe int LZ4_uncompress(byte* source, byte* destination, int compressedSize, int maxDecompressedSize)
        {
            if (PlatformIdentifier.IsWindows())
            {
                if (Is64BitProcess())
                    return LZ4_uncompress_x64(source, destination, compressedSize, maxDecompressedSize);
                return LZ4_uncompress_x86(source, destination, compressedSize, maxDecompressedSize);
            }

            return LZ4_decompress_safe(source, destination, compressedSize, maxDecompressedSize);
        }

        static bool Is64BitProcess()
        {
            // IntPtr is 8 bytes in a 64-bit process and 4 bytes in a 32-bit one.
            return IntPtr.Size == 8;
        }
    }
}
