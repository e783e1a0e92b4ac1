/*
 * Serializes an array of long values, each written as a signed 64-bit integer after the length
 * written by IntegerArray, and read back with the same width.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class LongArray : IntegerArray<long>
    {
        protected LongArray(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public LongArray(long[] data) : base(data)
        {
        }

        protected override void Write(PlasticBinaryWriter bw, long value)
        {
            bw.WriteInt64(value);
        }

        protected override long Read(PlasticBinaryReader br)
        {
            return br.ReadInt64();
        }
    }
}
