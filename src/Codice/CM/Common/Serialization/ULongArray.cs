/*
 * Serializes an array of ulong values, each written as an unsigned 64-bit integer after the length
 * written by IntegerArray, and read back with the same width.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class ULongArray : IntegerArray<ulong>
    {
        protected ULongArray(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ULongArray(ulong[] data) : base(data)
        {
        }

        protected override void Write(PlasticBinaryWriter bw, ulong value)
        {
            bw.WriteUInt64(value);
        }

        protected override ulong Read(PlasticBinaryReader br)
        {
            return br.ReadUInt64();
        }
    }
}
