/*
 * Writes and checks the one-byte version that starts each message payload. Serialize writes the
 * byte unchanged. The Deserialize helpers read it and either return it or throw
 * MethodVersionNotSupportedException, which holds the accepted range and the byte received.
 * MethodNotFoundException reports an unknown method byte by its PlasticMethods name.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class MethodVersion
    {
        /// <summary>
        /// Message names the method only after SetMethod has been called. Until then it gives just
        /// the rejected version and the supported range.
        /// </summary>
        public class MethodVersionNotSupportedException : Exception
        {
            public readonly byte MinVersionSupported;
            public readonly byte MaxVersionSupported;
            public readonly byte VersionNotSupported;

            public MethodVersionNotSupportedException(byte minVersionSupported,
                byte maxVersionSupported, byte versionNotSupported)
            {
                MinVersionSupported = minVersionSupported;
                MaxVersionSupported = maxVersionSupported;
                VersionNotSupported = versionNotSupported;
            }

            public override string Message
            {
                get
                {
                    if (!mbIsMethodSet)
                    {
                        return string.Format(
                            "The method version {0} is not supported. Minimum supported version {1}. Maximum supported version {2}.",
                            VersionNotSupported, MinVersionSupported, MaxVersionSupported);
                    }

                    return string.Format(
                        "The version {0} is not supported for method {1}. " +
                        "Minimum supported version {2}. Maximum supported version {3}.",
                        VersionNotSupported, mMethod, MinVersionSupported, MaxVersionSupported);
                }
            }

            /// <summary>
            /// Can be called after construction, for example by code that knows which method was
            /// being decoded, to make Message more specific.
            /// </summary>
            internal void SetMethod(PlasticMethods method)
            {
                mMethod = method;
                mbIsMethodSet = true;
            }

            /// <summary>
            /// SetMethod writes mMethod before the flag. With both fields volatile, a reader on
            /// another thread that sees the flag true also sees the method.
            /// </summary>
            volatile PlasticMethods mMethod;
            volatile bool mbIsMethodSet = false;
        }

        public class MethodNotFoundException : Exception
        {
            public readonly byte MethodNotFound;

            public MethodNotFoundException(byte method)
            {
                MethodNotFound = method;
            }

            public override string Message
            {
                get
                {
                    // The byte is cast to PlasticMethods for display. A value with no matching
                    // enum member prints as its number.
                    return string.Format("The method {0} is not supported.", (PlasticMethods)MethodNotFound);
                }
            }
        }

        public static void Serialize(PlasticBinaryWriter writer, byte version)
        {
            writer.WriteByte(version);
        }

        public static byte DeserializeCheckVersionZero(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();

            // For example, a peer sending 1 gets an exception with minimum 0, maximum 0 and
            // unsupported version 1.
            if (version != 0)
                throw new MethodVersionNotSupportedException(0, 0, version);

            return version;
        }

        public static byte DeserializeCheckVersionOne(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();

            if (version != 1)
                throw new MethodVersionNotSupportedException(1, 1, version);

            return version;
        }

        public static byte DeserializeCheckVersionZeroOrOne(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();

            // Both ends of the range are inclusive. A byte of 2 throws with minimum 0 and maximum
            // 1.
            if (version == 0 || version == 1)
                return version;

            throw new MethodVersionNotSupportedException(0, 1, version);
        }

        /// <summary>
        /// A general inclusive range check. With min 2 and max 4, the bytes 2, 3 and 4 are
        /// returned, and 5 throws with range 2 to 4. If min exceeds max, every byte throws.
        /// </summary>
        public static byte DeserializedCheckVersion(
            PlasticBinaryReader reader,
            byte minSupportedVersion,
            byte maxSupportedVersion)
        {
            byte version = reader.ReadByte();

            if (version >= minSupportedVersion && version <= maxSupportedVersion)
                return version;

            throw new MethodVersionNotSupportedException(
                minSupportedVersion, maxSupportedVersion, version);
        }
    }
}
