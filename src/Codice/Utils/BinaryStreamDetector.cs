/*
 * Guesses whether a stream holds binary data by sniffing its start. The first 100 bytes are read.
 * A known Unicode byte-order mark means text, and any zero byte means binary. A stream shorter
 * than 100 bytes with no zeros is text; otherwise one more read, up to the buffer's size, is
 * scanned for zeros. Any exception counts as binary.
 */
using System.IO;

namespace Codice.Utils
{
    public static class BinaryStreamDetector
    {
        /// <summary>
        /// readBuffer must hold at least 100 bytes, because Read throws when asked for more than
        /// the buffer holds, and that exception turns into true. The stream is left just past the
        /// bytes read.
        /// </summary>
        public static bool IsBinary(Stream stream, byte[] readBuffer)
        {
            try
            {
                int readSize = INITIAL_READ_SIZE;
                int bytesRead = stream.Read(readBuffer, 0, readSize);

                // The mark is checked before the zero scan because UTF-16 and UTF-32 text holds
                // zero bytes in ordinary characters.
                if (IsUnicode(readBuffer, bytesRead))
                    return false;

                if (HasZeroByte(readBuffer, bytesRead))
                    return true;

                // A read shorter than requested is taken as the end of the stream.
                if (bytesRead < INITIAL_READ_SIZE)
                    return false;

                // This read overwrites the buffer from index 0 and scans only the new bytes; the
                // first 100 were already checked.
                bytesRead = stream.Read(readBuffer, 0, readBuffer.Length);

                return HasZeroByte(readBuffer, bytesRead);
            }
            catch
            {
                return true;
            }
        }

        static bool HasZeroByte(byte[] buffer, int length)
        {
            for (int i = 0; i < length; i++)
            {
                if (buffer[i] == 0)
                    return true;
            }

            return false;
        }

        static bool IsUnicode(byte[] unicodeBOM, int length)
        {
            // FF FE 00 00 matches both the four-byte and the two-byte little-endian marks, and in
            // either case the result is true.
            if (length >= 4)
            {
                if (IsUTF32BigEndian(unicodeBOM))
                    return true;

                if (IsUTF32LittleEndian(unicodeBOM))
                    return true;

                if (IsUTFEBCDIC(unicodeBOM))
                    return true;
            }

            if (unicodeBOM.Length >= 2)
            {
                if (IsUTF16BigEndian(unicodeBOM))
                    return true;

                if (IsUTF16LittleEndian(unicodeBOM))
                    return true;
            }

            if (unicodeBOM.Length >= 3)
            {
                if (IsUTF8(unicodeBOM))
                    return true;

                if (IsUTF7(unicodeBOM))
                    return true;

                if (IsUTF1(unicodeBOM))
                    return true;

                if (IsBOCU1(unicodeBOM))
                    return true;

                if (IsSCSU(unicodeBOM))
                    return true;
            }

            return false;
        }

        static bool IsUTF8(byte[] unicodeBOM)
        {
            byte[] utf8 = { 0xEF, 0xBB, 0xBF };
            return ByteArrayCompare(unicodeBOM, utf8);
        }

        static bool IsUTF16BigEndian(byte[] unicodeBOM)
        {
            byte[] utf16BigEndian = { 0xFE, 0xFF };
            return ByteArrayCompare(unicodeBOM, utf16BigEndian);
        }

        static bool IsUTF16LittleEndian(byte[] unicodeBOM)
        {
            byte[] utf16BigEndian = { 0xFF, 0xFE };
            return ByteArrayCompare(unicodeBOM, utf16BigEndian);
        }

        static bool IsUTF32BigEndian(byte[] unicodeBOM)
        {
            byte[] utf32BigEndian = { 0x00, 0x00, 0xFE, 0xFF };
            return ByteArrayCompare(unicodeBOM, utf32BigEndian);
        }

        static bool IsUTF32LittleEndian(byte[] unicodeBOM)
        {
            byte[] utf32BigEndian = { 0xFF, 0xFE, 0x00, 0x00 };
            return ByteArrayCompare(unicodeBOM, utf32BigEndian);
        }

        static bool IsUTF7(byte[] unicodeBOM)
        {
            byte[] utf7 = { 0x2B, 0x2F, 0x76 };
            return ByteArrayCompare(unicodeBOM, utf7);
        }

        static bool IsUTF1(byte[] unicodeBOM)
        {
            byte[] utf1 = { 0xF7, 0x64, 0x4C };
            return ByteArrayCompare(unicodeBOM, utf1);
        }

        static bool IsUTFEBCDIC(byte[] unicodeBOM)
        {
            byte[] utfEBCDIC = { 0xDD, 0x73, 0x66, 0x73 };
            return ByteArrayCompare(unicodeBOM, utfEBCDIC);
        }

        static bool IsSCSU(byte[] unicodeBOM)
        {
            byte[] SCSU = { 0x0E, 0xFE, 0xFF };
            return ByteArrayCompare(unicodeBOM, SCSU);
        }

        static bool IsBOCU1(byte[] unicodeBOM)
        {
            byte[] BOCU1 = { 0xFB, 0xEE, 0x28 };
            return ByteArrayCompare(unicodeBOM, BOCU1);
        }

        /// <summary>
        /// Compares only the first a2.Length bytes of a1, so a1 must be at least that long; a
        /// longer buffer matches when its prefix does.
        /// </summary>
        static bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            for (int i = 0; i < a2.Length; i++)
            {
                if (a1[i] != a2[i])
                    return false;
            }

            return true;
        }

        const int INITIAL_READ_SIZE = 100;
    }
}
