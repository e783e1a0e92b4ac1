/*
 * Converts a 40-character hexadecimal SHA-1 string into its 20 raw bytes, using a lookup table
 * indexed by character code minus '0'. The returned array is the single mShaBuffer, so each call
 * overwrites the previous result; a caller must use or copy it before converting again.
 */
using Codice.CM.Common;

namespace Codice.Foreign
{
    internal class BytesConverter
    {
        internal BytesConverter()
        {
            mReverseHexBytes = BuildReverseHexDigits();
        }
        internal byte[] GetBytesFromSha(string sha)
        {
            if (sha.Length != 40)
                throw new ForeignSCMLocalizableException("BISYNC_SHA_NOT_VALID");

            byte[] buffer = mShaBuffer;

            if ((sha.Length & 1)== 1)
                sha += '0';

            // i advances twice per pass: the first digit gives the high nibble, the second the low
            // one, and i>>1 then lands on the byte index. Example: "ab" gives 10<<4 + 11 = 171 in
            // buffer[0].
            for (int i = 0; i < sha.Length; i++)
            {
                int highByte = ConvertByte(sha[i++]) << 4;
                int lowByte = ConvertByte(sha[i]);
                buffer[i >> 1] = (byte)(highByte + lowByte);
            }

            return buffer;
        }
        byte[] BuildReverseHexDigits()
        {
            // The index is the character code minus 48. '0'..'9' fill slots 0..9 and 'a'..'f'
            // (codes 97..102) fill slots 49..54, hence 55 entries. Upper-case letters land on
            // unset slots and read as 0, and codes below '0' or above 'f' fall outside the table
            // and throw.
            byte[] result = new byte[55];

            for (int i = 0x0; i <= 0x9; i++)
                result[i] = (byte)i;

            for (int i = 0xa; i <= 0xf; i++)
                result[i + 97 - 48 - 10] = (byte)i;

            return result;
        }
        byte ConvertByte(int i)
        {
            return mReverseHexBytes[i - 48];
        }

        byte[] mShaBuffer = new byte[20];
        byte[] mReverseHexBytes;
    }
}
