/*
 * Base for arrays of fixed-width values that serialize as a 32-bit length followed by each element
 * in order. Subclasses supply how one element is written and read, and Serialize and Deserialize
 * depend on Write and Read using the same layout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public abstract class IntegerArray<T> : SerializationBase
    {
        protected IntegerArray(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public IntegerArray(T[] data)
        {
            mData = data;
        }

        public T[] Data { get { return mData; } }
        public int Length { get { return mData.Length; } }

        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // A null array is written as length zero, so it reads back as an empty array rather
            // than null.
            if (mData == null)
            {
                bw.WriteInt32(0);
                return;
            }

            bw.WriteInt32(Data.Length);

            foreach (T value in Data)
                Write(bw, value);
        }

        protected abstract void Write(PlasticBinaryWriter bw, T value);

        public override void Deserialize(PlasticBinaryReader br)
        {
            if (br == null)
            {
                mData = new T[0];
                return;
            }

            int nLength = br.ReadInt32();

            // A negative length means a corrupt stream. Zero, like a null reader, gives an empty
            // array.
            if (nLength < 0)
                throw new SerializationException("Invalid array length.");

            if (nLength == 0)
            {
                mData = new T[0];
                return;
            }

            List<T> values = new List<T>();
            for (int i = 0; i < nLength; i++)
                values.Add(Read(br));

            mData = values.ToArray();
        }

        protected abstract T Read(PlasticBinaryReader br);

        T[] mData;
    }
}
