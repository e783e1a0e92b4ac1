/*
 * Wraps a Credentials value so it can travel through SerializationBase's byte payload;
 * SerializedSecurityObjectManager does both the writing and the reading.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class SerializedCredentials : SerializationBase
    {
        Credentials mData;

        protected SerializedCredentials(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public SerializedCredentials(Credentials data)
        {
            mData = data;
        }

        public Credentials Data
        {
            get { return mData; }
        }

        /// <summary>
        /// Clears sink mode so that GetObjectData writes the credentials instead of a null payload.
        /// </summary>
        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            SerializedSecurityObjectManager.SerializeCredentials(mData, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // br is null when the payload was null, and it is passed on unchanged.
            mData = SerializedSecurityObjectManager.DeserializeCredentials(br);
        }
    }
}
