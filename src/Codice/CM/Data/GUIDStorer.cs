using System;

namespace Codice.CM.Data
{
    public class GUIDStorer
    {
        //Used to mimic the hash id generation on the client and give a consistent
        //behaviour between C numbers, .NET and MySql
        public static void GuidToLongs(Guid guid, out long high, out long low)
        {
            // The low long comes from bytes 0 to 7 of ToByteArray, and the high long from bytes 8
            // to 15, both read as little-endian.
            byte[] bytes = guid.ToByteArray();

            // Reversing each half keeps the same numbers on big-endian machines.
            if (!BitConverter.IsLittleEndian)
            {
                Swap(bytes, 0, 7);
                Swap(bytes, 8, 15);
            }

            high = BitConverter.ToInt64(bytes, 8);
            low = BitConverter.ToInt64(bytes, 0);
        }

        //Used to save the GUIDs retrieved from localdb databases when they are
        //represented in two long values.
        public static Guid GuidFromLongs(long high, long low)
        {
            byte[] high_b = BitConverter.GetBytes(high);
            byte[] low_b = BitConverter.GetBytes(low);

            // guiddata is one shared static buffer, so building it must be serialized. The Guid
            // constructor copies the bytes before the lock is released.
            lock (mLock)
            {
                if (!BitConverter.IsLittleEndian)
                {
                    Swap(high_b, 0, 7);
                    Swap(low_b, 0, 7);
                }

                Array.Copy(high_b, 0, guiddata, 8, high_b.Length);

                // Both halves are eight bytes long, so using high_b.Length here copies the same
                // count as low_b.Length would.
                Array.Copy(low_b, 0, guiddata, 0, high_b.Length);

                return new Guid(guiddata);
            }
        }

        static void Swap(byte[] bytes, int start, int end)
        {
            for (int i = start, j = end; i < j; ++i, --j)
            {
                byte x = bytes[i];
                bytes[i] = bytes[j];
                bytes[j] = x;
            }
        }

        static object mLock = new object();
        static byte[] guiddata = new byte[16];
    }
}
