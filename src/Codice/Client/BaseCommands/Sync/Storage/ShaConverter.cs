/*
 * Converts between 20-byte raw hashes and 40-character lowercase hex strings. Parsing maps each
 * character through a lookup table built once per type, and formatting indexes a digit string by
 * nibble.
 */
namespace Codice.Client.BaseCommands.Sync.Storage
{
    public static class ShaConverter
    {
        private const string hexDigits = "0123456789abcdef";

        internal const int RAW_SIZE = 20;
        private const int HEX_SIZE = 40;

        public static void GetBytes(
            string sha,
            byte[] bytes)
        {
            if (bytes.Length != RAW_SIZE)
                throw new System.ArgumentException("bytes");

            if ((sha.Length & 1) == 1)
            {
                // Cheat and assume the odd length is missing a trailing zero.
                sha += "0";
            }

            // Each pass reads two characters; the increment inside the body leaves i on the low
            // digit, so i >> 1 is the byte index, e.g. i=3 writes bytes[1].
            for (int i = 0; i < sha.Length; i++)
            {
                int hi = ByteConverter(sha[i++]) << 4;
                int lo = ByteConverter(sha[i]);
                bytes[i >> 1] = (byte)(hi + lo);
            }
        }

        internal static byte[] GetBytes(string sha)
        {
            byte[] bytes = new byte[RAW_SIZE];
            GetBytes(sha, bytes);
            return bytes;
        }

        internal static string GetSha(byte[] id)
        {
            if (id == null || id.Length != RAW_SIZE)
                throw new System.ArgumentException("id");

            // Each byte yields two digits, high nibble first, so 0xab gives "ab".
            char[] digits = new char[HEX_SIZE];
            for (int i = 0; i < HEX_SIZE; i++)
            {
                int j = i >> 1;

                byte b = (byte)(id[j] >> 4);
                digits[i++] = hexDigits[(int)b];

                b = (byte)(id[j] & 0xF);
                digits[i] = hexDigits[(int)b];
            }

            return new string(digits);
        }

        static byte ByteConverter(int i)
        {
            // Offsets from '0' so digits land at 0-9 and 'a' to 'f' at 49-54.
            return reverseHexDigits[i - '0'];
        }

        static readonly byte[] reverseHexDigits = BuildReverseHexDigits();

        static byte[] BuildReverseHexDigits()
        {
            // Size 55 spans '0' through 'f', the last index being 'f' - '0'.
            byte[] buffer = new byte[55];
            for (int i = 0; i < 10; i++)
                buffer[i] = (byte)i;

            for (int i = 10; i < 16; i++)
                buffer[i - 10 + 'a' - '0'] = (byte)i;

            return buffer;
        }
    }
}
