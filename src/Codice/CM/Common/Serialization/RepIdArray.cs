/*
 * Serializes an array of RepId values, each as two unsigned 32-bit integers: Id, then ModuleId.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class RepIdArray : IntegerArray<RepId>
    {
        protected RepIdArray(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public RepIdArray(RepId[] data) : base(data)
        {
        }

        /// <summary>
        /// Read takes the fields back in this same order, so swapping them here would swap Id and
        /// ModuleId on reading.
        /// </summary>
        protected override void Write(PlasticBinaryWriter bw, RepId value)
        {
            bw.WriteUInt32(value.Id);
            bw.WriteUInt32(value.ModuleId);
        }

        protected override RepId Read(PlasticBinaryReader br)
        {
            RepId result = new RepId();
            result.Id = br.ReadUInt32();
            result.ModuleId = br.ReadUInt32();

            return result;
        }
    }
}
