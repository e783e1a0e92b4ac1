/*
 * Computes a 32-bit MurmurHash2 of a byte array with a fixed seed, and ByteArrayComparer uses it
 * as the hash code for byte-array keys.
 */
namespace Codice.Client.BaseCommands.Sync.Storage
{
    public static class MurmurHash2
    {
        const uint m = 0x5bd1e995;
        const int r = 24;

        public static uint Hash( byte[] data )
        {
            return Hash( data, 0xc58f1a7b );
        }

        /// <summary>
        /// An empty array returns 0 without mixing. A null array throws when its length is read.
        /// </summary>
        static uint Hash( byte[] data, uint seed )
        {
            int length = data.Length;

            if ( length == 0 )
                return 0;

            uint hash = seed ^ (uint) length;

            int currentIndex = 0;

            while ( length >= 4 )
            {
                // Reads four bytes as a little-endian word.
                uint k = (uint)( data[currentIndex++] | data[currentIndex++] << 8 | data[currentIndex++] << 16 | data[currentIndex++] << 24 );
                k *= m;
                k ^= k >> r;
                k *= m;

                hash *= m;
                hash ^= k;
                length -= 4;
            }

            // Mixes in the last one to three bytes that do not fill a whole word.
            switch ( length )
            {
                case 3:
                    hash ^= (ushort) ( data[currentIndex++] | data[currentIndex++] << 8 );
                    hash ^= (uint)data[currentIndex] << 16;
                    hash *= m;
                    break;

                case 2:
                    hash ^= (ushort) ( data[currentIndex++] | data[currentIndex] << 8 );
                    hash *= m;
                    break;

                case 1:
                    hash ^= data[currentIndex];
                    hash *= m;
                    break;
            }

            // The final shifts and multiply spread the high bits into the low ones.
            hash ^= hash >> 13;
            hash *= m;
            hash ^= hash >> 15;

            return hash;
        }
    }
}
